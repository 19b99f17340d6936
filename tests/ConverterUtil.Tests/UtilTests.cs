/*
 * Checks ConverterUtil.Util directly: Compute formulas evaluated against a small TAXRETURN, the
 * string arithmetic helpers and their places argument, and TIN validation and formatting. It also
 * covers the AES Base64 round trip, byte-string conversion of numeric types, product name lookup
 * and foreign country codes.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace ConverterUtil.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// Arguments after the expected value go to the formula as they stand. $CSZ splits "NEW
        /// YORK,  NY 10001-2345" into city, state and a zip without its dash. $NAME2 gives the
        /// first word, or the rest with runs of spaces collapsed. $HEREORTHERE reads attribute X of
        /// W2 instance 2 when that exists, falls back to the passed form for instance 9, and gives
        /// empty without an attribute name. An unknown formula answers empty.
        /// </summary>
        [Theory]
        [InlineData("$6252_19", "88.889", "1000", "200", "100", "50", "30", "20", "100")]
        [InlineData("$6252_19", "0", "100", "0", "100")]
        [InlineData("$BUS_USE_MILES", "33.33", "100", "100", "100")]
        [InlineData("$BUS_USE_MILES", "", "0", "100")]
        [InlineData("$BONUSDECLINE", "X")]
        [InlineData("$BONUSDECLINE", "", "100", "0")]
        [InlineData("$BONUSDECLINE", "X", "0", "")]
        [InlineData("$BONUSDECLINE", "X", "100", "0", "true", "40")]
        [InlineData("$CSZ.C", "NEW YORK", "NEW YORK,  NY 10001-2345")]
        [InlineData("$CSZ.S", "NY", "NEW YORK,  NY 10001-2345")]
        [InlineData("$CSZ.z", "100012345", "NEW YORK,  NY 10001-2345")]
        [InlineData("$CSZ.C", "", "ANYTOWN")]
        [InlineData("$NAME2.F", "JOHN", " JOHN   Q  SMITH ")]
        [InlineData("$NAME2.L", "Q SMITH", " JOHN   Q  SMITH ")]
        [InlineData("$NAME2.F", "", "SMITH")]
        [InlineData("$HEREORTHERE", "there", "W2", "2", "X")]
        [InlineData("$HEREORTHERE", "here", "W2", "9", "X")]
        [InlineData("$HEREORTHERE", "", "W2", "2")]
        [InlineData("$COALESCE", "a", "", null, "a", "b")]
        [InlineData("$COAL.2", "b", "", "a", "b")]
        [InlineData("$COAL.X", "", "a")]
        [InlineData("$ISSSN", "123456789", "123-45-6789")]
        [InlineData("$ISEIN", "", "123-45-6789")]
        [InlineData("$ISEIN", "123456789", "12-3456789")]
        [InlineData("$SSNOREIN", "E", "12-3456789")]
        [InlineData("$SSNOREIN", "S", "123-45-6789")]
        [InlineData("$SSNOREIN", "", "123456789")]
        [InlineData("$APPLDFOR_FORGEINUS", "APPLD FOR", "applied for")]
        [InlineData("$APPLDFOR_FORGEINUS", "FOREIGNUS", "Foreign US")]
        [InlineData("$APPLDFOR_FORGEINUS", "123456789", "123456789")]
        [InlineData("$NO_SUCH_FORMULA", "", "1")]
        public void ComputeAnswersEachFormulaFamily(string formula, string expected, params string[] args)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<TAXRETURN><TAXFORM NAME=\"W2\" INSTANCEMAJOR=\"2\" X=\"there\"/><TAXFORM NAME=\"W2\" INSTANCEMAJOR=\"1\" X=\"here\"/></TAXRETURN>");
            // The last child is the W2 with INSTANCEMAJOR 1 and X "here", passed to Compute as the
            // current form.
            var here = (XmlElement)doc.DocumentElement.LastChild;

            Assert.Equal(expected, Util.Compute(here, formula, args));
        }

        /// <summary>
        /// Blanks, spaces and null count as zero. PCT is a times b over 100, so 250 and 15 give
        /// 3750 / 100 = 37.5.
        /// </summary>
        [Theory]
        [InlineData("ADD", "1", "2", "3")]
        [InlineData("ADD", "1.5", "2", "3.5")]
        [InlineData("ADD", "", null, "0")]
        [InlineData("SUB", "5", "7", "-2")]
        [InlineData("SUB", "5.25", " ", "5.25")]
        [InlineData("MUL", "3", "4", "12")]
        [InlineData("MUL", "1.5", "", "0")]
        [InlineData("DIV", "10", "3", "3")]
        [InlineData("DIV", "", "4", "0")]
        [InlineData("PCT", "200", "15", "30")]
        [InlineData("PCT", "250", "15", "37.5")]
        [InlineData("PCT", "1000.00", "8.5", "85")]
        public void ArithmeticOnAmountsAndBlanks(string op, string a, string b, string expected)
        {
            // Parsing both sides as decimal lets "3.0" and "3", or "37.50" and "37.5", compare
            // equal.
            Assert.Equal(decimal.Parse(expected), decimal.Parse(Calculate(op, a, b)));
        }

        [Fact]
        public void ArithmeticPlacesAndTextThatIsNotANumber()
        {
            // The third argument is the number of decimal places. 2.345 × 2 = 4.69 at two places,
            // 2 × 3 gives "6.0" at one, and 2500000000 at zero places lies past the range of int.
            Assert.Equal("4.69", Util.Multiply("2.345", "2", "2"));
            Assert.Equal("6.0", Util.Multiply("2", "3", "1"));
            Assert.Equal("2500000000", Util.Multiply("25000000", "100", "0"));
            Assert.Equal("3.33", Util.Divide("10", "3", "2"));
            // A null places argument leaves 10 / 4 unrounded at 2.5.
            Assert.Equal("2.5", Util.Divide("10", "4", null));

            // Unlike blanks, text that is not a number makes every operation throw
            // ArgumentException.
            foreach (var op in new[] { "ADD", "SUB", "MUL", "DIV", "PCT" })
            {
                Assert.Throws<ArgumentException>(() => Calculate(op, "12", "abc"));
            }
        }

        /// <summary>
        /// Any op name other than the first four falls through to Percent.
        /// </summary>
        private static string Calculate(string op, string a, string b)
        {
            switch (op)
            {
                case "ADD": return Util.Add(a, b);
                case "SUB": return Util.Subtract(a, b);
                case "MUL": return Util.Multiply(a, b);
                case "DIV": return Util.Divide(a, b);
                default: return Util.Percent(a, b);
            }
        }

        [Fact]
        public void TinRules()
        {
            Assert.All(new[] { "123456789", "010000000", "310000000", "990000000", "200000000" }, tin => Assert.True(Util.IsValidEin(tin)));
            Assert.All(new[] { "000000000", "070000000", "890000000", "970000000" }, tin => Assert.False(Util.IsValidEin(tin)));

            // IsSsnFormat wants exactly three, two and four digits joined by dashes, and
            // IsEinFormat two and seven. Bare digits, moved dashes and letters fail both.
            Assert.True(Util.IsSsnFormat("123-45-6789"));
            Assert.All(new[] { "123456789", "12-345-6789", "123-4-56789", "123-45-678X", "12-3456789" }, tin => Assert.False(Util.IsSsnFormat(tin)));

            Assert.True(Util.IsEinFormat("12-3456789"));
            Assert.All(new[] { "123456789", "123-456789", "1234567890", "12-345678X", "123-45-6789" }, tin => Assert.False(Util.IsEinFormat(tin)));

            // FormatTin inserts the dashes of the product type's TIN and leaves them out for
            // ProductTypes.None; the five-digit "12345" comes back unchanged.
            Assert.Equal("123-45-6789", Util.FormatTin("123456789", ProductTypes.Individual));
            Assert.Equal("12-3456789", Util.FormatTin("123456789", ProductTypes.Business));
            Assert.Equal("123456789", Util.FormatTin("123456789", ProductTypes.None));
            Assert.Equal("12345", Util.FormatTin("12345", ProductTypes.Individual));
        }

        [Fact]
        public void AesRoundTripAndEmptyTextRefused()
        {
            // The text includes a non-ASCII é, so the round trip must keep the encoding. Empty and
            // null input both throw ArgumentNullException.
            string text = "<TAXRETURN ID=\"123456789\"><TAXFORM NAME=\"W2\"/></TAXRETURN> café";
            string base64 = Util.EncryptStringToBase64_Aes(text);

            Assert.NotEqual(text, base64);
            Assert.Equal(text, Util.DecryptStringFromBase64_Aes(base64));

            Assert.Throws<ArgumentNullException>(() => Util.EncryptStringToBase64_Aes(""));
            Assert.Throws<ArgumentNullException>(() => Util.DecryptStringFromBase64_Aes(null));
        }

        [Fact]
        public void ByteStringsGiveTheirValuesBack()
        {
            foreach (object value in new object[] { -7L, 200, -1.5, -2.5f, -19.99m, (Currency)(-19.99m) })
            {
                // Assert.Equal on boxed values also compares their types, so each value must come
                // back as the same numeric type, Currency included.
                Assert.Equal(value, Util.StringToType(Util.TypeToByteString(value), value.GetType()));
            }
        }

        [Fact]
        public void ProductNamesGiveTheirProductsBack()
        {
            var names = Util.GetProductNames();

            // There are eight product names, each the enum name with underscores shown as spaces.
            // A name ending in " Business" maps to ProductTypes.Business and every other to
            // Individual.
            Assert.Equal(8, names.Count);
            foreach (string name in names)
            {
                Products product = Util.GetProductbyName(name);
                Assert.Equal(name, product.ToString().Replace("_", " "));
                Assert.Equal(name.EndsWith(" Business") ? ProductTypes.Business : ProductTypes.Individual, Util.ProductType(product));
            }

            Assert.Equal(Products.ProSeries_Business, Util.GetProductbyName("ProSeries Business"));
            // An unknown name gives Products.Unspecified, whose type is None.
            Assert.Equal(Products.Unspecified, Util.GetProductbyName("Turbo Tax"));
            Assert.Equal(ProductTypes.None, Util.ProductType(Util.GetProductbyName("Turbo Tax")));
        }

        /// <summary>
        /// A lowercase name with a period, "st. helena", still gives SH. The code "CA" comes back
        /// as it is, and unknown or empty names give an empty string.
        /// </summary>
        [Theory]
        [InlineData("Germany", "GM")]
        [InlineData("st. helena", "SH")]
        [InlineData("CA", "CA")]
        [InlineData("Atlantis", "")]
        [InlineData("", "")]
        public void ForeignCountryCodes(string country, string code)
        {
            Assert.Equal(code, Util.ForeignCountryCode(country));
        }
    }
}
