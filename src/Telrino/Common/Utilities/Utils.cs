/*
 * Holds one static, settable application assembly path, null until assigned.
 */
namespace Telrino.Common.Utilities
{
    public static class Utils
    {
        public static string ApplicationAssemblyPath { get; set; }
    }
}
