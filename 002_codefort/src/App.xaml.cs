using System;
using System.IO;
using System.Windows;
using ___codefort;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using miralio.App_Code;

namespace miralio
{
    /// <summary>
    /// The program's start: reads the command line, loads the settings into the "appSettings"
    /// resource and opens the main window. Start with -minimized to start hidden in the tray.
    /// </summary>
    public partial class App : Application
    {
        public static string ProductName = "Miralio";

        /// <summary>
        /// The data folder below CommonApplicationData, with its own separators.
        /// </summary>
        public static string DataFolderName = "\\Miralio\\";

        public const string StartMinimizedSwitch = "-minimized";

        public static readonly ILog Log;

        private string username;

        static App()
        {
            ConfigureLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName, "logs", "miralio.log"));
            Log = LogManager.GetLogger(typeof(App));
        }

        /// <summary>
        /// Sets a rolling log file (1 MB, 5 kept) as the root appender of log4net.
        /// </summary>
        private static void ConfigureLog(string logFile)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository(typeof(App).Assembly);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            RollingFileAppender appender = new RollingFileAppender();
            appender.File = logFile;
            appender.AppendToFile = true;
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.MaxSizeRollBackups = 5;
            appender.MaximumFileSize = "1MB";
            appender.StaticLogFileName = true;
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = log4net.Core.Level.Info;
            hierarchy.Configured = true;
        }

        /// <summary>
        /// True when the command line holds the -minimized switch (any case); args[0] is the program.
        /// </summary>
        public static bool HasStartMinimizedSwitch(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (string.Equals(args[i].Trim(), StartMinimizedSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Log.Info(ProductName + " starting");
            string[] args = NativeMethods.CommandLineToArgs(Environment.CommandLine);
            this.Properties["startMinimized"] = HasStartMinimizedSwitch(args);
            this.Resources["appSettings"] = new AppSettings();
            string ovpnConfig = Path.Combine(AppSettings.DataFolder, "config", "config.ovpn");
            try
            {
                if (!File.Exists(ovpnConfig))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ovpnConfig));
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "config.ovpn"), ovpnConfig);
                }
            }
            catch (Exception ex)
            {
                Log.Info("Exception in copying config.ovpn " + ex.ToString());
            }
            ___codefort.MainWindow mainWindow = new ___codefort.MainWindow();
            this.MainWindow = mainWindow;
            mainWindow.Show();
        }

        /// <summary>
        /// Saves the settings (the remembered server and credentials among them) and takes the
        /// tray icon away, however the program ends.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ___codefort.MainWindow mainWindow = this.MainWindow as ___codefort.MainWindow;
            if (mainWindow == null)
            {
                return;
            }
            mainWindow.Settings.Save();
            mainWindow.TrayIcon.Dispose();
        }

        /// <summary>
        /// Analytics: records that the user used a feature (for example "ConnectingCountry.X").
        /// </summary>
        public void TrackFeature(string feature)
        {
            if (string.IsNullOrEmpty(this.username))
            {
                Log.Info("Feature used: " + feature);
                return;
            }
            Log.Info("Feature used: " + feature + " (user " + this.username + ")");
        }

        /// <summary>
        /// Sets the user that the analytics records report.
        /// </summary>
        public void SetUsername(string name)
        {
            this.username = name;
            Log.Info("User set: " + name);
        }
    }
}
