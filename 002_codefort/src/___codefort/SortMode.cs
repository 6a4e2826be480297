/*
 * Ordering choices numbered 0 to 4, with Default as zero.
 */
namespace ___codefort
{
    public enum SortMode
    {
        Default = 0,
        ByName = 1,
        ByLoad = 2,
        ByDistance = 3,
        ByPing = 4
    }
}
