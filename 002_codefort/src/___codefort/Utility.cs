using System;

namespace ___codefort
{
    public static class Utility
    {
        /// <summary>
        /// The exception's message followed by the messages of its inner exceptions.
        /// </summary>
        public static string FormatException(Exception exception)
        {
            string text = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
                text += Environment.NewLine + inner.Message;
            return text;
        }
    }
}
