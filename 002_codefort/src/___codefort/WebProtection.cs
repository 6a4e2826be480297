using System;
using System.Windows;
using miralio.App_Code;

namespace ___codefort
{
    /// <summary>
    /// The Web Protection add-on actions of the main window. The add-on is an
    /// outside component; the window keeps its state in AppSettings.MalwareActive (add-on present)
    /// and AppSettings.MalwareState (protection switched on) and shows it in MainWindow.MalwareStatus.
    /// ShowActive shows protection as running, RefreshTray refreshes the tray menu, ShowState shows
    /// the saved protection state, ShowInactive shows protection as stopped, Toggle switches
    /// protection on or off (tray item).
    /// </summary>
    internal static class WebProtection
    {
        public const string ActiveText = "Web Protection is active";

        public const string InactiveText = "Web Protection is inactive";

        public const string NotInstalledText = "Web Protection is not installed";

        public static readonly Action<MainWindow> ShowActive = ShowActiveStatus;

        public static readonly Action<MainWindow> RefreshTray = RefreshMenu;

        public static readonly Action<MainWindow> ShowState = ShowProtectionState;

        public static readonly Action<MainWindow> ShowInactive = ShowInactiveStatus;

        public static readonly Action<MainWindow> Toggle = ToggleProtection;

        public static void Invoke(Action<MainWindow> action)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                return;
            }
            action(mainWindow);
        }

        private static void ShowActiveStatus(MainWindow mainWindow)
        {
            mainWindow.MalwareStatus = mainWindow.Settings.MalwareActive ? ActiveText : NotInstalledText;
        }

        private static void ShowInactiveStatus(MainWindow mainWindow)
        {
            mainWindow.MalwareStatus = mainWindow.Settings.MalwareActive ? InactiveText : NotInstalledText;
        }

        private static void ShowProtectionState(MainWindow mainWindow)
        {
            if (!mainWindow.Settings.MalwareActive)
            {
                mainWindow.MalwareStatus = NotInstalledText;
                return;
            }
            mainWindow.MalwareStatus = mainWindow.Settings.MalwareState ? ActiveText : InactiveText;
        }

        private static void RefreshMenu(MainWindow mainWindow)
        {
            mainWindow.RefreshTrayMenu();
        }

        private static void ToggleProtection(MainWindow mainWindow)
        {
            if (!mainWindow.Settings.MalwareActive)
            {
                mainWindow.MalwareStatus = NotInstalledText;
                mainWindow.TrayIcon.BalloonTipText = NotInstalledText + ".";
                mainWindow.TrayIcon.ShowBalloonTip(1000);
                return;
            }
            mainWindow.Settings.MalwareState = !mainWindow.Settings.MalwareState;
            mainWindow.Settings.Save();
            ShowProtectionState(mainWindow);
            mainWindow.RefreshTrayMenu();
            mainWindow.TrayIcon.BalloonTipText = mainWindow.MalwareStatus + ".";
            mainWindow.TrayIcon.ShowBalloonTip(1000);
        }
    }
}
