namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: whether a text holds anything. Inside ___codefort this name hides
    /// System.StringComparer.
    /// </summary>
    internal static class StringComparer
    {
        internal static readonly object Default = new object();

        internal static bool IsMatch(string value, object token)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
