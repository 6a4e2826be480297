using log4net;

namespace ___codefort
{
    /// <summary>
    /// Writes diagnostic lines to the program's log.
    /// </summary>
    public static class DiagnosticLog
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DiagnosticLog));

        public static void Log(string message)
        {
            log.Info(message);
        }
    }
}
