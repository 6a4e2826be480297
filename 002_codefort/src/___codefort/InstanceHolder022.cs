using Microsoft.Research.DynamicDataDisplay;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: the chart's viewport.
    /// </summary>
    internal static class InstanceHolder022
    {
        internal static readonly object Instance = new object();

        internal static Viewport2D GetViewport(ChartPlotter chart, object token)
        {
            return chart.Viewport;
        }
    }
}
