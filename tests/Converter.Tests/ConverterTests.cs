/*
 * Exercises the conversion from an imported return to target text. Helpers build a map from
 * compact pipe-separated rows and a return from inline TAXFORM XML. ConvertReturn or
 * TargetReturn.AddField then produce fixed-column lines, which Lines checks and reduces to "record
 * occurrence sequences" strings. The last test runs ConvertAllReturns over two TaxWise sample
 * files with the shipped TaxWise map and decrypts each written line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ConverterUtil;
using Importer;
using Tests;
using Xunit;

namespace Converter.Tests
{
    public class ConverterTests
    {
        private const string W = "/TAXRETURN/TAXFORM[@NAME='W2']";

        /// <summary>A map read from its file form; rows are "RecordId|FormNode|Field|FieldOps|Sequence".</summary>
        private static MapData Map(params string[] rows)
        {
            string[] columns = { "RecordId", "FormNode", "Field", "FieldOps", "Sequence" };
            // Empty columns are left out rather than written as empty elements, so
            // "W2|path|field||0100" gives a Map element with no FieldOps. Each value is escaped so
            // that the quotes and brackets of XPath survive inside the XML.
            var xml = "<MapData>" + string.Concat(rows.Select(row => "<Map>" + string.Concat(row.Split('|').Select((v, i) =>
                v.Length == 0 ? "" : "<" + columns[i] + ">" + System.Security.SecurityElement.Escape(v) + "</" + columns[i] + ">")) + "</Map>")) + "</MapData>";
            var map = new MapData();
            map.ReadXml(new StringReader(xml));
            return map;
        }

        private static ImportReturn Return(ProductTypes type, string forms)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<TAXRETURN TAXTYPE='1040'>" + forms + "</TAXRETURN>");
            // Each return gets a fresh EvlaVo importer folder, id "R1", TIN "123456789" and no
            // value maps; only the product type varies.
            return new ImportReturn(new EvlaVoImporter(Samples.NewFolder()), "R1", "123456789", doc, null, type);
        }

        /// <summary>Each target line as "record occurrence sequences", the fixed columns checked on the way.</summary>
        internal static string[] Lines(string target, string tin = "123456789")
        {
            return target.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line =>
            {
                // Each line starts with its own length in four digits followed by four asterisks,
                // so a 50-character line begins "0050****".
                Assert.Equal(line.Length.ToString("0000") + "****", line.Substring(0, 8));
                // Columns 25 to 34 hold the TIN followed by a space.
                Assert.Equal(tin + " ", line.Substring(25, 10));
                Assert.EndsWith("#", line);
                // Columns 8 to 19 are the record id and 35 to 41 the zero-padded occurrence.
                // Everything after that, up to the closing "#", is the [sequence]value pairs.
                // "0000002" reduces to "2", while a RET value such as "202312 " is only trimmed.
                return line.Substring(8, 12).Trim() + " " + line.Substring(35, 7).Trim().TrimStart('0') + " " + line.Substring(42, line.Length - 43);
            }).ToArray();
        }

        [Theory]
        // A plain row numbers the records by occurrence.
        [InlineData("W2|" + W + "|FIELD[@NAME='WAGES']/@DATA||0100", "W2 1 [0100]1000;W2 2 [0100]2000;W2 3 [0100]3000")]
        // Tilde over the field, stepping the sequence by STEP and the field index by FIELDSTEP.
        [InlineData("W2|" + W + "|FIELD[@NAME='L~1~']/@DATA||0200~0210,STEP10,FIELDSTEP2", "W2 1 [0200]A[0210]C")]
        // Tilde over the form node gathers the occurrences into one record.
        [InlineData("W2|" + W + "[~1~]|FIELD[@NAME='WAGES']/@DATA||0300~0302", "W2 1 [0300]1000[0301]2000[0302]3000")]
        // Dash numbers the sequence by occurrence and stops past its maximum.
        [InlineData("W2|" + W + "|FIELD[@NAME='WAGES']/@DATA||AB10-20,STEP10", "W2 1 [AB10]1000[AB20]2000")]
        [InlineData("W2|" + W + "|\"$$REC\"||0400;W2|" + W + "|\"$$OCCURRENCE\"||0410", "W2 1 [0400]W2[0410]1;W2 2 [0400]W2[0410]2;W2 3 [0400]W2[0410]3")]
        // Attributes combine values across rows before a row reads them.
        [InlineData("W2|" + W + "[1]|FIELD[@NAME='NAME']/@DATA||@N;W2|" + W + "[1]|FIELD[@NAME='MID']/@DATA||@N,SPACE;W2|" + W + "[1]|FIELD[@NAME='MID']/@DATA||@N,APPEND;" +
            "W2|" + W + "[1]|FIELD[@NAME='WAGES']/@DATA||@V;W2|" + W + "[1]|\"300\"||@V,ADD;W2|" + W + "[1]|\"100\"||@V,SUB;W2|" + W + "[1]|\"50\"||@V,PCT;" +
            "W2|" + W + "[1]|@N||0010;W2|" + W + "[1]|@V||0020", "W2 1 [0010]JOHN QQ[0020]600")]
        // A record with nothing in it, and a row reading nothing, write no line.
        [InlineData("W2|" + W + "[1]|FIELD[@NAME='EMPTY']/@DATA||0500;W2|" + W + "|FIELD[@NAME='NONE']/@DATA||0510", "")]
        public void ConvertReturnMapsRowsOntoTargetLines(string rows, string expected)
        {
            // There are three W2 occurrences, but only the first has the name, tilde and blank
            // fields, so rows indexed [1] read from it.
            var ret = Return(ProductTypes.Individual,
                "<TAXFORM NAME='W2'><FIELD NAME='WAGES' DATA='1000'/><FIELD NAME='L1' DATA='A'/><FIELD NAME='L2' DATA='B'/><FIELD NAME='L3' DATA='C'/>" +
                "<FIELD NAME='NAME' DATA='JOHN'/><FIELD NAME='MID' DATA='Q'/><FIELD NAME='EMPTY' DATA=' '/></TAXFORM>" +
                "<TAXFORM NAME='W2'><FIELD NAME='WAGES' DATA='2000'/></TAXFORM><TAXFORM NAME='W2'><FIELD NAME='WAGES' DATA='3000'/></TAXFORM>");

            string target = new ReturnConverter().ConvertReturn(ret, Map(rows.Split(';')));

            // Splitting with RemoveEmptyEntries turns the empty expectation into no lines at all.
            Assert.Equal(expected.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), Lines(target));
        }

        /// <summary>
        /// In the business case the second property's address and rent also appear on record 1 at
        /// 0180 and 0190, eighty past the mapped 0100 and 0110, while record 2 keeps only its
        /// address. The individual case leaves each property on its own record.
        /// </summary>
        [Theory]
        // On a business return each 8825 item record moves into its main record, shifted by its position.
        [InlineData(ProductTypes.Business, "ACT     6 1 [0100]MAIN ST[0110]10[0180]ELM ST[0190]20;ACT     6 2 [0100]ELM ST")]
        [InlineData(ProductTypes.Individual, "ACT     6 1 [0100]MAIN ST[0110]10;ACT     6 2 [0100]ELM ST[0110]20")]
        public void ConvertReturnPostProcesses8825OnBusinessReturns(ProductTypes type, string expected)
        {
            const string P = "/TAXRETURN/TAXFORM[@NAME='P']";
            var ret = Return(type, "<TAXFORM NAME='P'><FIELD NAME='ADDR' DATA='MAIN ST'/><FIELD NAME='RENT' DATA='10'/></TAXFORM>" +
                "<TAXFORM NAME='P'><FIELD NAME='ADDR' DATA='ELM ST'/><FIELD NAME='RENT' DATA='20'/></TAXFORM>");
            var map = Map("ACT     6|" + P + "|FIELD[@NAME='ADDR']/@DATA||0100", "ACT     6|" + P + "|FIELD[@NAME='RENT']/@DATA||0110");

            Assert.Equal(expected.Split(';'), Lines(new ReturnConverter().ConvertReturn(ret, map)));
        }

        /// <summary>
        /// The second AddField call names the same sequence with an operation after a comma. A bare
        /// comma concatenates, IFEXISTS appends only when a value is already there, and CLEAR
        /// removes the value so no line is written. A non-number added to 100 leaves 100, and SPC
        /// gives "JOHN Q" from "JOHN " without doubling the space. Sequence "10" is written as
        /// [0010].
        /// </summary>
        [Theory]
        [InlineData("JOHN ", "SPC", "Q", "W2 1 [0010]JOHN Q")]
        [InlineData("100", "ADD", "50", "W2 1 [0010]150")]
        [InlineData("100", "SUB", "30", "W2 1 [0010]70")]
        [InlineData("200", "PCT", "50", "W2 1 [0010]100")]
        [InlineData("100", "ADD", "X", "W2 1 [0010]100")]
        [InlineData("A", "REPLACE", "B", "W2 1 [0010]B")]
        [InlineData("A", "", "B", "W2 1 [0010]AB")]
        [InlineData("A", "IFEXISTS", "B", "W2 1 [0010]AB")]
        [InlineData(null, "IFEXISTS", "B", "")]
        [InlineData("A", "CLEAR", "B", "")]
        public void AddFieldCombinesValuesOfOneSequence(string first, string operation, string second, string expected)
        {
            var target = new TargetReturn("123456789");
            target.AddField("W2", 1, "10", first);
            target.AddField("W2", 1, "10," + operation, second);

            Assert.Equal(expected.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), Lines(target.ToString()));
        }

        /// <summary>
        /// The expected order is not the order of the calls: the SCH C lines come last, activity A
        /// before B. Occurrence 3, whose activity is Util.DO_NOT_MAP, and SHORT, whose only value
        /// is a blank, write nothing. The X1 and X2 suffixes drop out, becoming occurrences 1 and 2
        /// of the shorter TSUB id. A thirteen-letter id is written without PG01 but still padded so
        /// the TIN starts at column 25. RET's occurrence column carries Util.TAX_YEAR followed by
        /// 12, and #BC7 passes 7 to the registered function, giving [BC14].
        /// </summary>
        [Fact]
        public void TargetReturnWritesRecordIdsKeysAndActivitiesInTheirOrder()
        {
            var target = new TargetReturn("123456789");
            target.AddField("SCH C", 1, "$ACTIVITY", "B");
            target.AddField("SCH C", 1, "0010", "second");
            target.AddField("SCH C", 2, "$ACTIVITY", "A");
            target.AddField("SCH C", 2, "0010", "first");
            target.AddField("SCH C", 3, "$ACTIVITY", Util.DO_NOT_MAP);
            target.AddField("SCH C", 3, "0010", "hidden");
            target.AddField("W2", 2, "10", "A");
            target.AddField("ABCDEFGHIJKLM", 1, "0010", "B");
            target.AddField("TSUB  3116  PG01 X1", 1, "0010", "a");
            target.AddField("TSUB  3116  PG01 X2", 1, "0010", "b");
            target.AddField("TSUB  3116  PG01 X1", 1, "0020", "c");
            target.AddField("RET   1040", 1, "#A65", "x");
            target.AddField("SCH    E", 1, "#BC7", "y");
            target.AddField("SHORT", 1, "0010", " ");

            // A function registered for the record id (its runs of spaces collapsed) and the letters.
            Xlink.PoundDict["SCH E BC"] = n => (n * 2).ToString("00");
            // PoundDict is static, so the finally removes the entry even when ToString throws,
            // keeping it out of other tests.
            string[] lines;
            try { lines = target.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
            finally { Xlink.PoundDict.Remove("SCH E BC"); }

            Assert.Equal(new[]
            {
                "0050****W2          PG01 123456789 0000002[0010]A#",
                "0050****ABCDEFGHIJKLM    123456789 0000001[0010]B#",
                "0057****TSUB  3116  PG01 123456789 0000001[0010]a[0020]c#",
                "0050****TSUB  3116  PG01 123456789 0000002[0010]b#",
                "0050****RET   1040  PG01 123456789 " + Util.TAX_YEAR + "12 [A011]x#",
                "0050****SCH    E    PG01 123456789 0000001[BC14]y#",
                "0054****SCH C       PG01 123456789 0000002[0010]first#",
                "0055****SCH C       PG01 123456789 0000001[0010]second#",
            }, lines);
        }

        /// <summary>
        /// Both sample returns go through the importer found for "TaxWise" and the map shipped
        /// beside the tests. Each return becomes one Base64 AES line, and the second line is
        /// checked against its own TIN. The status list must name the last return and end with the
        /// summary, and Converting must be false once the call returns.
        /// </summary>
        [Fact]
        public void ConvertAllReturnsWritesOneEncryptedLinePerReturn()
        {
            string folder = Samples.NewFolder();
            Samples.TaxWise(Path.Combine(folder, "3I000001.TWI"), "AABF.1,10|JOHN", "AABF.1,11|SMITH", "AABF.1,13|123456789", "W2.1,AAHZ.2,5|5000");
            Samples.TaxWise(Path.Combine(folder, "3I000002.TWI"), "AABF.1,10|MARY", "AABF.1,11|JONES", "AABF.1,13|222334444", "W2.1,AAHZ.2,5|7000");
            string targetFile = Path.Combine(folder, "target.txt");
            var mapData = new MapData();
            mapData.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maps", "TaxWise.map"));
            var converter = new ReturnConverter();
            var statuses = new List<string>();
            converter.StatusChange += (sender, status) => statuses.Add(status.Status);

            converter.ConvertAllReturns(ReturnConverter.GetImporter("TaxWise", folder), mapData, targetFile);

            string[] returns = File.ReadAllLines(targetFile);
            Assert.Equal(2, returns.Length);
            Assert.Equal(new[] { "PRO   0000 202312 [0010]JOHN[0020]SMITH[0040]123456789", "RET   1040 202312 [0100]5000" }, Lines(Util.DecryptStringFromBase64_Aes(returns[0])));
            Assert.Equal(new[] { "PRO   0000 202312 [0010]MARY[0020]JONES[0040]222334444", "RET   1040 202312 [0100]7000" }, Lines(Util.DecryptStringFromBase64_Aes(returns[1]), "222334444"));
            Assert.Contains("Converting return 2 of 2.", statuses);
            Assert.Equal("2 returns of 2 converted.  0 conversion errors.", statuses.Last());
            Assert.False(converter.Converting);
        }
    }
}
