/*
 * Process-wide static flag for cached-settings support, true until set otherwise.
 */
namespace Telrino.OnTime.Settings
{
    public static class GlobalSettings
    {
        public static bool SupportCachedSettings { get; set; } = true;
    }
}
