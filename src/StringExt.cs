/*
 * String helper that cuts text to a maximum length.
 */
using System;

namespace QuaroDex
{
    public static class StringExt
    {
        /// <summary>
        /// "abcdef".Truncate(3) gives "abc"; null or empty input is returned as is.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            if (String.IsNullOrEmpty(value))
                return value;

            return value.Length <= maxLength
                       ? value
                       : value.Substring(0, maxLength);
        }
    }
}
