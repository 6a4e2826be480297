using System.IO;

namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: file copy used when the user's copy of the purposes list cannot be
    /// read.
    /// </summary>
    internal static class InstanceHolder059
    {
        internal static readonly object Instance2 = new object();

        /// <summary>
        /// Copies the shipped file over the user's copy, creating the user's folder first.
        /// </summary>
        internal static void esw(string source, string destination, object token)
        {
            string folder = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.Copy(source, destination, true);
        }
    }
}
