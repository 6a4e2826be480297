using System.Windows;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: the running application.
    /// </summary>
    internal static class ApplicationProvider
    {
        internal static readonly object Default = new object();

        internal static Application Resolve(object token)
        {
            return Application.Current;
        }
    }
}
