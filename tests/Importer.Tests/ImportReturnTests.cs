/*
 * Checks ImportReturn on one return with two W2 occurrences. It covers GetData reading fields and
 * attributes through an XPath form node and item path, and the chain of field operations it
 * applies. It also covers COMPUTE formulas routed to Util or the importer, per-occurrence
 * attributes and TIN normalising. Get reads a single field of the first occurrence and runs it
 * through the given ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Importer;
using Tests;
using Xunit;

namespace Importer.Tests
{
    public class ImportReturnTests
    {
        private const string W2 = "/TAXRETURN/TAXFORM[@NAME='W2']";

        private static ImportReturn Return(string tin = "123456789")
        {
            var doc = new XmlDocument();
            // Only the first W2 has TYPE 'CA' and the fields the ops act on; the second exists so
            // that reading across occurrences returns two values.
            doc.LoadXml("<TAXRETURN TAXTYPE='1040'>" +
                "<TAXFORM NAME='W2' INSTANCEMAJOR='1' TYPE='CA'>" +
                "<FIELD NAME='NAME' DATA='  JOHN   Q  SMITH '/><FIELD NAME='WAGES' DATA='1234.56'/>" +
                "<FIELD NAME='PHONE' DATA='(555) 123-4567'/><FIELD NAME='ST' DATA='CA'/><FIELD NAME='EMPTY' DATA=' '/>" +
                "<FIELD NAME='ZERO' DATA='0.00'/><FIELD NAME='NUM' DATA='42'/><FIELD NAME='MDY' DATA='12312023'/>" +
                "<FIELD NAME='DATE' DATA='3/7/2023'/><FIELD NAME='SERIAL' DATA='45000'/><FIELD NAME='FY' DATA='20230701'/>" +
                "</TAXFORM><TAXFORM NAME='W2' INSTANCEMAJOR='2'><FIELD NAME='WAGES' DATA='10'/></TAXFORM></TAXRETURN>");
            // The "State" map serves the MAPState operation.
            var maps = new Dictionary<string, Dictionary<string, string>>
            {
                { "State", new Dictionary<string, string> { { "CA", "California" } } },
            };
            // EvlaVoImporter on an empty folder answers the importer's own COMPUTE formulas.
            var importer = new EvlaVoImporter(Samples.NewFolder());
            return new ImportReturn(importer, "R1", tin, doc, maps);
        }

        private static string Get(ImportReturn ret, string field, string ops = null)
        {
            // Single fails unless the path yields exactly one item; a missing field still yields
            // one item, whose Data is null.
            return ret.GetData(W2 + "[1]", "FIELD[@NAME='" + field + "']/@DATA", ops).Single().Data;
        }

        [Fact]
        public void GetDataReadsFieldsAttributesAndPositions()
        {
            var ret = Return();
            // Each matching form occurrence gives one value, in document order; a form node that
            // matches nothing gives none.
            Assert.Equal(new[] { "1234.56", "10" }, ret.GetData(W2, "FIELD[@NAME='WAGES']/@DATA", null).Select(d => d.Data));
            Assert.Equal(new[] { "1", "2" }, ret.GetData(W2, "@INSTANCEMAJOR", null).Select(d => d.Data));
            Assert.Empty(ret.GetData("/TAXRETURN/TAXFORM[@NAME='NONE']", "@NAME", null));
            // Numeric ops are a zero-based start and an optional length. "(555) 123-4567" from 1
            // for 3 is "555", from 6 to the end is "123-4567", and a start past the end gives an
            // empty string.
            Assert.Equal("555", Get(ret, "PHONE", "1,3"));
            Assert.Equal("123-4567", Get(ret, "PHONE", "6"));
            Assert.Equal("", Get(ret, "PHONE", "99"));
        }

        /// <summary>
        /// Ops run left to right, so TRIM,REPLACE,JOHN,JACK,LEFT,4 gives JACK. SUBSTR counts from
        /// zero: index 7 of the trimmed name is Q. Subtraction keeps two places, so 1234.56 - 0.56
        /// gives "1234.00". MULT and DIV take their places after the operand. An unknown op is
        /// skipped, so NUM 42 still gets ADD,1 and becomes 43.
        /// </summary>
        [Theory]
        [InlineData("NAME", "TRIM", "JOHN   Q  SMITH")]
        [InlineData("NAME", "COLL,TRIM", "JOHN Q SMITH")]
        [InlineData("NAME", "TRIM,SUBSTR,7,1", "Q")]
        [InlineData("NAME", "TRIM,SUBSTR,10,99", "SMITH")]
        [InlineData("NAME", "TRIM,LEFT,4", "JOHN")]
        [InlineData("NAME", "TRIM,REPLACE,JOHN,JACK,LEFT,4", "JACK")]
        [InlineData("NOSUCH", "REPLACE,JOHN,JACK", null)]
        [InlineData("NOSUCH", "MORPHACTID", null)]
        [InlineData("PHONE", "STRIP()- ", "5551234567")]
        [InlineData("ST", "IS,CA,Y", "Y")]
        [InlineData("ST", "IS,NY,Y", "")]
        [InlineData("ST", "ISNOT,NY,N", "N")]
        [InlineData("ST", "ISNOT,CA,N", "")]
        [InlineData("ST", "IS,@TYPE,Y", "Y")]
        [InlineData("ST", "IF,CA,California", "California")]
        [InlineData("ST", "IF,NY,New York", "CA")]
        [InlineData("EMPTY", "IFEMPTY,NONE", "NONE")]
        [InlineData("ST", "IFEMPTY,NONE", "CA")]
        [InlineData("EMPTY", "ISEMPTY,X", "X")]
        [InlineData("ST", "ISEMPTY,X", "")]
        [InlineData("ST", "NOTEMPTY,X", "X")]
        [InlineData("EMPTY", "NOTEMPTY,X", "")]
        [InlineData("NUM", "ADD,8", "50")]
        [InlineData("WAGES", "SUB,0.56", "1234.00")]
        [InlineData("NUM", "ADD", "")]
        [InlineData("WAGES", "MULT,100,0", "123456")]
        [InlineData("NUM", "DIV,8,2", "5.25")]
        [InlineData("WAGES", "INT", "1235")]
        [InlineData("ZERO", "NULLZERO", "")]
        [InlineData("NUM", "NULLZERO", "42")]
        [InlineData("NUM", "ZEROPAD5", "00042")]
        [InlineData("MDY", "MDY", "20231231")]
        [InlineData("DATE", "DATE", "20230307")]
        [InlineData("ST", "DATE", "")]
        [InlineData("SERIAL", "SERIALDATE", "20230315")]
        [InlineData("SERIAL", "SERIALDATEMD", "0315")]
        [InlineData("ST", "MAPState", "California")]
        [InlineData("NUM", "MAPState", "")]
        [InlineData("NUM", "UNKNOWNOP,ADD,1", "43")]
        public void GetDataAppliesOps(string field, string ops, string expected)
        {
            Assert.Equal(expected, Get(Return(), field, ops));
        }

        [Fact]
        public void GetDataComputesThroughUtilAndTheImporter()
        {
            var ret = Return();
            // A "$" formula goes to Util.Compute, any other to the return's importer.
            Assert.Equal("0", Get(ret, "NUM", "COMPUTE,$6252_19,0,0"));
            // FISCALYEARBEGIN is answered by the EvlaVo importer, and a formula it doesn't know
            // gives an empty string.
            Assert.Equal("20230701", Get(ret, "FY", "COMPUTE,FISCALYEARBEGIN,$$"));
            Assert.Equal("", Get(ret, "FY", "COMPUTE,NOSUCHFORMULA,$$"));
        }

        [Fact]
        public void AttributesOfAFormOccurrenceAndTinNormalising()
        {
            var ret = Return("12-3456789");
            // A dashed EIN is stored as its nine digits.
            Assert.Equal("123456789", ret.Tin);
            ret.SetAttribute(W2, 2, "Activity", "A1");
            // Attributes belong to one occurrence, so setting one on occurrence 2 leaves
            // occurrence 1 without it. A missing occurrence returns the given default, and
            // occurrence 0 throws, so counting starts at 1.
            Assert.Equal("A1", ret.GetAttribute(W2, 2, "Activity"));
            Assert.Null(ret.GetAttribute(W2, 1, "Activity"));
            Assert.Equal("none", ret.GetAttribute(W2, 3, "Activity", "none"));
            Assert.Throws<ArgumentOutOfRangeException>(() => ret.GetAttribute(W2, 0, "Activity"));
            Assert.Equal("1040", ret.GetTaxType());

            // A TIN that is short or contains a letter becomes 999999999.
            Assert.Equal("999999999", Return("12345").Tin);
            Assert.Equal("999999999", Return("12345678A").Tin);
        }
    }
}
