namespace ___codefort
{
    /// <summary>
    /// Holds no members.
    /// </summary>
    internal sealed class NetworkHelper
    {
    }

    internal sealed class ProcessHelper
    {
    }
}
