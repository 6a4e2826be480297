namespace ___codefort
{
    /// <summary>
    /// Obfuscator call proxy: string equality of two country ids.
    /// </summary>
    internal static class InstanceHolder009
    {
        internal static readonly object Instance1 = new object();

        internal static bool ent(string left, string right, object token)
        {
            return left == right;
        }
    }
}
