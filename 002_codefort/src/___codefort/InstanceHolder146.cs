using System.Windows.Controls.Primitives;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: selects an item in a list control.
    /// </summary>
    internal static class InstanceHolder146
    {
        internal static readonly object Instance2 = new object();

        internal static void Select(Selector selector, object item, object token)
        {
            selector.SelectedItem = item;
        }
    }
}
