using System.Windows;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: the application's resource dictionary.
    /// </summary>
    internal static class InstanceHolder178
    {
        internal static readonly object Instance = new object();

        internal static ResourceDictionary ejw(Application application, object token)
        {
            return application.Resources;
        }
    }
}
