using System;

namespace ChizroidM
{
    /// <summary>
    /// String methods in the form of Java's, used by the GPX parser.
    /// </summary>
    static class JavaStringExtensions
    {
        /// <summary>
        /// The characters from begin up to, not including, end.
        /// </summary>
        public static string substringJ(this string str, int begin, int end)
        {
            return str.Substring(begin, end - begin);
        }

        /// <summary>
        /// Where value first occurs at or after fromIndex, or -1 when it does not occur before limit.
        /// </summary>
        public static int indexOfWithLimitJ(this string str, string value, int fromIndex, int limit)
        {
            return str.IndexOf(value, fromIndex, limit - fromIndex, StringComparison.Ordinal);
        }
    }
}
