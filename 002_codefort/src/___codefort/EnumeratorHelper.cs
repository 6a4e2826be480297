using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: reads the running flag of a worker or a timer; the token says which.
    /// </summary>
    internal static class EnumeratorHelper
    {
        /// <summary>
        /// BackgroundWorker.IsBusy
        /// </summary>
        internal static readonly object dyt = new object();

        /// <summary>
        /// DispatcherTimer.IsEnabled
        /// </summary>
        internal static readonly object dyi = new object();

        internal static bool dzh(object target, object token)
        {
            if (token == dyt)
                return ((BackgroundWorker)target).IsBusy;
            if (token == dyi)
                return ((DispatcherTimer)target).IsEnabled;
            throw new ArgumentException("Unknown token.", "token");
        }
    }
}
