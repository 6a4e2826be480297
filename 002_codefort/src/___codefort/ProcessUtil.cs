using Microsoft.Win32;

namespace ___codefort
{
    /// <summary>
    /// Launch on Windows startup: the program's path, started minimized to the tray, under the
    /// product name in the current user's Run key.
    /// </summary>
    internal sealed class NetworkHelper
    {
        private const string RunKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// Starts the program when the current user logs on.
        /// </summary>
        public void EnableLaunchOnStartup()
        {
            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                runKey.SetValue(miralio.App.ProductName, "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" " + miralio.App.StartMinimizedSwitch);
            }
        }

        /// <summary>
        /// Stops starting the program at logon.
        /// </summary>
        public void DisableLaunchOnStartup()
        {
            using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
            {
                if (runKey != null)
                {
                    runKey.DeleteValue(miralio.App.ProductName, false);
                }
            }
        }
    }

    internal sealed class ProcessHelper
    {
    }
}
