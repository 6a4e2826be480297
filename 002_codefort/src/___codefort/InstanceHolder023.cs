using System.Windows;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: a new rectangle from its position and size.
    /// </summary>
    internal static class InstanceHolder023
    {
        internal static readonly object Instance = new object();

        internal static Rect CreateRect(double x, double y, double width, double height, object token)
        {
            return new Rect(x, y, width, height);
        }
    }
}
