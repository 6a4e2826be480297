/*
 * Writable static integers for timeout, attempts, padding and size, shared across the process.
 */
using System.Threading;


namespace ___codefort
{
    public sealed class Defaults
    {
        public static int Timeout = 40;
        public static int Attempts = 3;
        public static int Padding = 14;
        public static int Height = 503;

        public static int Width = 311;
    }

}
