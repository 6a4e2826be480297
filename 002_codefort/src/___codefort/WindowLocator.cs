using System.Windows;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: the application's main window.
    /// </summary>
    internal static class WindowLocator
    {
        internal static readonly object Default = new object();

        internal static Window Locate(Application application, object token)
        {
            return application.MainWindow;
        }
    }
}
