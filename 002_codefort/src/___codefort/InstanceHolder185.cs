using System.Windows;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: a resource dictionary lookup by key.
    /// </summary>
    internal static class InstanceHolder185
    {
        internal static readonly object Instance = new object();

        internal static object ekq(ResourceDictionary resources, object key, object token)
        {
            return resources[key];
        }
    }
}
