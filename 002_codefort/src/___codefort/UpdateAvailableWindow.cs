/*
 * Offers an update. The caller passes the new version text and an updater program path. The window
 * exposes the running assembly's version and the new version through dependency properties for its
 * markup. Download disables its button, starts the updater and shuts the whole application down.
 * Cancel closes only the dialog and leaves the application running.
 */
namespace ___codefort
{
    using miralio;
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public sealed partial class UpdateAvailableWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Program launched on download, stored unchanged from the constructor.
        /// </summary>
        private string updaterPath;
        /// <summary>
        /// Version and NewVersion are registered without defaults, so they read null until the
        /// constructor sets them.
        /// </summary>
        public static readonly DependencyProperty VersionProperty = DependencyProperty.Register("Version", typeof(string), typeof(UpdateAvailableWindow));
        public static readonly DependencyProperty NewVersionProperty = DependencyProperty.Register("NewVersion", typeof(string), typeof(UpdateAvailableWindow));

        public UpdateAvailableWindow(string newVersion, string updaterPath)
        {
            this.InitializeComponent();
            base.Title = "Miralio Monitor - Secure Virtual Private Network Connection";
            this.updaterPath = updaterPath;
            this.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.NewVersion = newVersion;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            this.DownloadButton.IsEnabled = false;
            // The updater starts as its own process and keeps running after this application
            // exits.
            Process.Start(this.updaterPath);
            // Ends the whole application, not only this dialog.
            Application.Current.Shutdown();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public string NewVersion
        {
            get
            {
                return (string) base.GetValue(UpdateAvailableWindow.NewVersionProperty);
            }
            set
            {
                base.SetValue(UpdateAvailableWindow.NewVersionProperty, value);
            }
        }

        public string Version
        {
            get
            {
                return (string) base.GetValue(UpdateAvailableWindow.VersionProperty);
            }
            set
            {
                base.SetValue(UpdateAvailableWindow.VersionProperty, value);
            }
        }
    }
}
