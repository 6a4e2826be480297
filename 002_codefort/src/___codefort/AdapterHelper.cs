namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: lower-cases a string for the case-insensitive compares.
    /// </summary>
    internal static class AdapterHelper
    {
        internal static readonly object efa = new object();

        internal static string egd(string value, object token)
        {
            return value.ToLower();
        }
    }
}
