/*
 * Platform names as string constants; the fields are static readonly rather than const, so their
 * values are read at run time.
 */
namespace Common.Models
{
    public static class AvailablePlatforms
    {
        public static readonly string IOS = "IOS";
        public static readonly string IPADOS = "IPADOS";
        public static readonly string ANDROID = "ANDROID";
        public static readonly string WINDOWS = "WINDOWS";
    }
}
