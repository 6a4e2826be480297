using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxies: fits a chart to its data, and stops a timer.
    /// </summary>
    internal static class Disposer
    {
        internal static readonly object Default = new object();

        internal static readonly object ebf = new object();

        internal static void Refresh(ChartPlotter chart, object token)
        {
            chart.FitToView();
        }

        internal static void ecg(DispatcherTimer timer, object token)
        {
            timer.Stop();
        }
    }
}
