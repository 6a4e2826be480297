using System;

namespace ___codefort
{
    /// <summary>
    /// Call proxy for a caught exception: Instance1 logs it and reports its message to the user.
    /// </summary>
    internal static class InstanceHolder099
    {
        public static readonly Action<Exception> Instance1 = Report;

        public static void Invoke(Exception exception, Action<Exception> action)
        {
            action(exception);
        }

        private static void Report(Exception exception)
        {
            miralio.App.Log.Error("Unexpected error", exception);
            SpeedChartStaticB.ShowMessage(exception.Message, true);
        }
    }
}
