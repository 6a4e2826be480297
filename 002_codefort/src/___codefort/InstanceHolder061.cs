using System;
using System.IO;

namespace ___codefort
{
    /// <summary>
    /// Call proxy for one-string actions: Instance1 deletes a file, Instance2 writes a log line,
    /// Instance3 deletes an (empty) folder.
    /// </summary>
    internal static class InstanceHolder061
    {
        public static readonly Action<string> Instance1 = File.Delete;

        public static readonly Action<string> Instance2 = WriteLog;

        public static readonly Action<string> Instance3 = Directory.Delete;

        public static void Invoke(string value, Action<string> action)
        {
            action(value);
        }

        private static void WriteLog(string text)
        {
            miralio.App.Log.Info(text);
        }
    }
}
