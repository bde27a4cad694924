/*
 * _Int gives 0 for null or unparsable text instead of throwing; _Trim passes null through.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Extensions
{
    public static class StringExtensions
    {
        public static int _Int(this string value)
        {
            return int.TryParse(value, out var result) ? result : 0;
        }

        public static string _Trim(this string value)
        {
            return value?.Trim();
        }
    }
}
