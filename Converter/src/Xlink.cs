#region

using System;
using System.Collections.Generic;

#endregion

namespace Converter
{
    /// <summary>
    /// Sequence functions for "#" sequence keys. TargetRecord.ToString turns a key such as "#A65"
    /// into the letters "A" followed by the function's result for 65.
    /// </summary>
    public static class Xlink
    {
        #region Properties
        /// <summary>
        /// Functions keyed by "&lt;record id&gt; &lt;letters&gt;", the record id being its first
        /// 12 characters with runs of spaces collapsed (for example "ACT 6 A"). A key that is not
        /// here uses AUTOB64.
        /// </summary>
        public static readonly Dictionary<string, Func<int, string>> PoundDict = new Dictionary<string, Func<int, string>>();
        #endregion

        #region Private variables
        private const string B64Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz+/";
        #endregion

        #region Methods
        /// <summary>
        /// Writes the number in three base-64 digits, so a one-letter key makes the four-character
        /// sequence key: 5 gives "005", 65 gives "011". A number below 0 or above 262143 (three
        /// digits' worth) gives null, and the sequence is skipped.
        /// </summary>
        public static string AUTOB64(int value)
        {
            if (value < 0 || value >= 64 * 64 * 64) { return null; }
            return new string(new char[] { B64Digits[value / 4096], B64Digits[value / 64 % 64], B64Digits[value % 64] });
        }
        #endregion
    }
}
