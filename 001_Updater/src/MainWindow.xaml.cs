/*
 * Downloads the installer named by App.updaterUrl into a reseller folder under local application
 * data, and shows progress in the window and a tray icon whose menu has an Exit item. When the
 * download completes without error, the installer is started with /VERYSILENT. A generated batch
 * file then polls the task list until the setup process is gone, starts the installed program from
 * Program Files and deletes itself. Closing the window only hides it, so the application ends
 * through the Shutdown calls in the tray menu, the cancel button or the completion handler.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media;
using Microsoft.Win32;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class Window1 : System.Windows.Window
    {
        /// <summary>
        /// Read by the cancel button to choose between starting the downloaded file and shutting
        /// down.
        /// </summary>
        public Boolean IsDownloaded = false;
        /// <summary>
        /// Shared by the constructor, which starts the download, and the cancel button, which
        /// checks IsBusy.
        /// </summary>
        public WebClient wc = null;
        public string fileName = "";

        private NotifyIcon _notifyIcon;
        private System.Windows.Forms.ContextMenu contextMenu;

        public Window1()
        {
            InitializeComponent();
            Title = App.resellerName + " Updater";
            CancelButton.Content = "Cancel";
            Uri uri = new Uri(App.updaterUrl);

            string[] segments = uri.Segments;

            // Gives LocalApplicationData plus the reseller name and a trailing backslash, so a
            // file name can be appended directly.
            string subFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\" + App.resellerName + "\\";

            if (!Directory.Exists(subFolderPath))
                Directory.CreateDirectory(subFolderPath);
            // The last URI segment is the file name; for a path ending /windows/setup.exe,
            // Segments ends with "setup.exe".
            fileName = subFolderPath + segments[segments.Length - 1];
            wc = new WebClient();
            wc.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

            // Handlers are attached before DownloadFileAsync so that no progress or completion
            // event is missed.
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);
            wc.DownloadFileAsync(uri, fileName);

            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            this.contextMenu = new System.Windows.Forms.ContextMenu(
                new System.Windows.Forms.MenuItem[]{
					new System.Windows.Forms.MenuItem("Exit")
					}
            );

            this.contextMenu.MenuItems[0].Click += new System.EventHandler(this.ExitMenuItemClick);

            // The icon resource name is built from resellerName, so a matching w2-<name>.ico
            // resource must exist for the icon to load.
            using (var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Updater;component/Resources/Miralio_Images/w2-" + App.resellerName + ".ico")).Stream)
            {

                _notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            }

            _notifyIcon.ContextMenu = this.contextMenu;
            _notifyIcon.Visible = true;

        }

        void ExitMenuItemClick(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {

                // The installer is started and not awaited; the batch file does the waiting.
                Process.Start(fileName, " /VERYSILENT");
                string appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

                // Any failure while writing or starting the batch file is swallowed, so Shutdown
                // below still runs.
                try
                {
                    // The batch file waits on a process named resellerName + "_setup", so the
                    // installer's executable must carry that name.
                    CreateBat(appDataPath, App.resellerName + "_setup");
                    Process batchProcess = new Process();
                    batchProcess.StartInfo.UseShellExecute = false;
                    batchProcess.StartInfo.FileName = appDataPath + "\\temp.bat";
                    batchProcess.StartInfo.CreateNoWindow = true;
                    batchProcess.Start();
                }
                catch
                {
                }

                System.Windows.Application.Current.Shutdown();
            }
            else
                System.Windows.MessageBox.Show(e.Error.Message, App.resellerName + " Updater", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100 and fits the bar directly.
            Progress.Value = e.ProgressPercentage;
            StatusText.Text = "Progress: " + e.ProgressPercentage.ToString() + " %";
        }        
       

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {

            // IsBusy is true while the download is still running.
            if (wc.IsBusy)
            {
                wc.CancelAsync();
                System.Windows.Application.Current.Shutdown();

            }
            else
            {
                if (IsDownloaded)
                {
                    try
                    {
                        ProcessStartInfo si = new ProcessStartInfo(fileName);
                        si.WindowStyle = ProcessWindowStyle.Normal;
                        Process.Start(si);
                        Close();
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, App.resellerName + " Updater", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                    System.Windows.Application.Current.Shutdown();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ShowInTaskbar = false;
            Hide();
            WindowState = WindowState.Minimized;
            this.Visibility = Visibility.Hidden;
            // Cancelling the close keeps the download and tray icon alive, and this also applies
            // to Close() in CancelButton_Click.
            e.Cancel = true;
        }

        private void CreateBat(string filePath, string installerName)
        {

            // FileMode.Create overwrites any earlier temp.bat.
            FileStream filestream = new FileStream(filePath + "\\temp.bat", FileMode.Create);
            var streamwriter = new StreamWriter(filestream);
            streamwriter.WriteLine("setlocal ENABLEDELAYEDEXPANSION");
            streamwriter.WriteLine("Set Process=" + installerName);
            streamwriter.WriteLine(":ppp");
            // Find fails when no task matches, so || jumps to the ELSE label (labels ignore case);
            // otherwise control falls to THEN and loops back to ppp.
            streamwriter.WriteLine("tasklist | Find /i \"%Process%.exe\" || (goto Else)");
            streamwriter.WriteLine(":THEN");
            streamwriter.WriteLine("goto ppp");
            streamwriter.WriteLine(":ELSE");
            // Switching to the system drive first lets the following cd commands take effect.
            streamwriter.WriteLine("%systemdrive%");
            streamwriter.WriteLine("cd %programfiles%");
            streamwriter.WriteLine("cd " + App.resellerName);

            streamwriter.WriteLine("if exist " + App.resellerName + ".exe start " + App.resellerName + ".exe");
            // Returning to filePath lets del remove this batch file.
            streamwriter.WriteLine("cd " + filePath);
            streamwriter.WriteLine("del temp.bat");
            streamwriter.WriteLine("Exit");
            streamwriter.Flush();
            streamwriter.Close();
            filestream.Close();
            
        }

    }
}
