using System.Windows;
using Microsoft.Research.DynamicDataDisplay;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: sets the visible area of a chart viewport.
    /// </summary>
    internal static class InstanceHolder024
    {
        internal static readonly object Instance = new object();

        internal static void SetVisible(Viewport2D viewport, Rect rect, object token)
        {
            viewport.Visible = rect;
        }
    }
}
