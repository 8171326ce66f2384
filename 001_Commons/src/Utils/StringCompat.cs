#if NETFRAMEWORK
namespace Commons.Utils
{
    /// <summary>
    /// The string overloads that .NET Framework lacks and the shared code calls.
    /// </summary>
    internal static class StringCompat
    {
        public static bool Contains(this string text, string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;

        public static string[] Split(this string text, string separator) => text.Split(new[] { separator }, StringSplitOptions.None);
    }
}
#endif
