using System;

namespace ConverterUtil
{
    /// <summary>
    /// A money amount kept, like OLE Automation's CY, as a 64-bit count of ten-thousandths.
    /// Cast to and from decimal.
    /// </summary>
    [Serializable]
    public struct Currency
    {
        private readonly long value;

        private Currency(long value)
        {
            this.value = value;
        }

        /// <summary>
        /// The amount rounded to four decimal places.
        /// </summary>
        public static explicit operator Currency(decimal d)
        {
            return new Currency(decimal.ToOACurrency(d));
        }

        /// <summary>
        /// The amount as a decimal.
        /// </summary>
        public static explicit operator decimal(Currency c)
        {
            return decimal.FromOACurrency(c.value);
        }

        /// <summary>
        /// The amount as text.
        /// </summary>
        public override string ToString()
        {
            return ((decimal)this).ToString();
        }
    }
}
