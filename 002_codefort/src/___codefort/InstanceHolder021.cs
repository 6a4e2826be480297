using System;
using System.Windows;
using miralio.App_Code;

namespace ___codefort
{
    /// <summary>
    /// Call proxy for the Web Protection add-on actions of the main window. The add-on is an
    /// outside component; the window keeps its state in AppSettings.MalwareActive (add-on present)
    /// and AppSettings.MalwareState (protection switched on) and shows it in MainWindow.MalwareStatus.
    /// Instance1 marks protection as running, Instance2 refreshes the tray menu, Instance3 shows the
    /// saved protection state, Instance4 marks protection as stopped, Instance7 switches protection
    /// on or off (tray item).
    /// </summary>
    internal static class InstanceHolder021
    {
        public const string ActiveText = "Web Protection is active";

        public const string InactiveText = "Web Protection is inactive";

        public const string NotInstalledText = "Web Protection is not installed";

        public static readonly Action<MainWindow> Instance1 = StartProtection;

        public static readonly Action<MainWindow> Instance2 = RefreshMenu;

        public static readonly Action<MainWindow> Instance3 = ShowProtectionState;

        public static readonly Action<MainWindow> Instance4 = StopProtection;

        public static readonly Action<MainWindow> Instance7 = ToggleProtection;

        public static void Invoke(Action<MainWindow> action)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
            {
                return;
            }
            action(mainWindow);
        }

        private static void StartProtection(MainWindow mainWindow)
        {
            mainWindow.MalwareStatus = mainWindow.Settings.MalwareActive ? ActiveText : NotInstalledText;
        }

        private static void StopProtection(MainWindow mainWindow)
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
