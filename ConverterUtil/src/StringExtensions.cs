using System;
using System.Text.RegularExpressions;

using Microsoft.VisualBasic;

namespace ConverterUtil
{
    /// <summary>
    /// VB-style string helpers used by the converter, the importers and Util.
    /// </summary>
    public static class StringExtensions
    {
        #region Formatting

        /// <summary>
        /// string.Format with the format string as the receiver.
        /// </summary>
        /// <param name="format">Composite format string</param>
        /// <param name="args">Values to format</param>
        /// <returns>The formatted string</returns>
        public static string Formats(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Replaces every run of white space with a single space.
        /// </summary>
        /// <param name="s">Text to collapse; null is returned as is</param>
        /// <returns>The collapsed text</returns>
        public static string Collapse(this string s)
        {
            return s == null ? null : Regex.Replace(s, @"\s+", " ");
        }

        #endregion

        #region Tests

        /// <summary>
        /// True when the text parses as a number (sign, decimal point and thousands separators
        /// allowed).  Null or empty text is not numeric.
        /// </summary>
        /// <param name="s">Text to test</param>
        public static bool IsNumeric(this string s)
        {
            decimal d;
            return decimal.TryParse(s, out d);
        }

        /// <summary>
        /// True when the text is null or empty.
        /// </summary>
        public static bool IsEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// True when the text is null, empty or only white space.
        /// </summary>
        public static bool IsEmptyOrWhitespace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        /// <summary>
        /// True when the text holds something other than white space.
        /// </summary>
        public static bool NotEmptyOrWhitespace(this string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        #endregion

        #region Substrings and conversions

        /// <summary>
        /// The leftmost <paramref name="length"/> characters, or the whole text when it is shorter
        /// (Visual Basic's Left).
        /// </summary>
        public static string Left(this string s, int length)
        {
            return Strings.Left(s, length);
        }

        /// <summary>
        /// The rightmost <paramref name="length"/> characters, or the whole text when it is shorter
        /// (Visual Basic's Right).
        /// </summary>
        public static string Right(this string s, int length)
        {
            return Strings.Right(s, length);
        }

        /// <summary>
        /// The text as an integer, 0 when it is not one.
        /// </summary>
        public static int ToInt(this string s)
        {
            int i;
            return int.TryParse(s, out i) ? i : 0;
        }

        /// <summary>
        /// The text as a decimal, 0 when it is not a number.
        /// </summary>
        public static decimal ToDecimal(this string s)
        {
            decimal d;
            return decimal.TryParse(s, out d) ? d : 0;
        }

        #endregion
    }
}
