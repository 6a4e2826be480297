/*
 * Refresh periods whose numeric values are their lengths in seconds, e.g. OneHour = 3600.
 */
namespace ___codefort
{
    public enum RefreshInterval
    {
        OneMinute = 60,
        TenMinutes = 600,
        ThirtyMinutes = 1800,
        OneHour = 3600,
        FiveHours = 18000
    }
}
