/*
 * Checks the shipped map files through a separate process started via ConvertProcess, since
 * GetMapData locates maps beside the executable. One test plants a temporary common map and reads
 * the map rows the process prints. The other builds a sample return for each of the eight
 * products, has the process convert the folder, and decrypts the single line it writes.
 */
using System;
using System.IO;
using System.Linq;
using ConverterUtil;
using Tests;
using Xunit;

namespace Converter.Tests
{
    /// <summary>The shipped maps, read by GetMapData in a process of its own (ConvertProcess).</summary>
    public class MapFileTests
    {
        [Fact]
        public void GetMapDataReadsTheProductMapThenItsCommonMap()
        {
            // The common map is written into the maps folder beside this assembly, where the child
            // process also looks. It is deleted in the finally so that later runs and tests see
            // only the shipped maps.
            string common = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "maps", "TaxWise_common.map");
            File.WriteAllText(common, "<MapData><Map><RecordId>COMMON</RecordId><Sequence>0999</Sequence></Map></MapData>");
            try
            {
                string[] individual = ConvertProcess.Run("TaxWise");
                // The product map's rows come first and the common map's row last.
                Assert.Equal(new[] { "PRO   0000|0010", "PRO   0000|0020", "PRO   0000|0030", "PRO   0000|0040", "RET   1040|0100", "COMMON|0999" }, individual);
                Assert.Equal("COMMON|0999", ConvertProcess.Run("TaxWise Business").Last());
            }
            finally
            {
                File.Delete(common);
            }
            // With no map for Unspecified, the child catches the exception and prints only its
            // type name.
            Assert.Equal(new[] { "FileNotFoundException" }, ConvertProcess.Run("Unspecified"));
        }

        /// <summary>
        /// Individual products carry the names, the spouse's first name, the SSN and one amount.
        /// Business products carry the EIN, the company name and one amount on a RET 1120 record
        /// numbered 1. EvlaVo keeps the amount's two decimals as written.
        /// </summary>
        [Theory]
        [InlineData("Drake", "PRO   0000 202312 [0010]JOHN[0020]SMITH[0030]JANE[0040]123456789;RET   1040 202312 [0100]5000")]
        [InlineData("ProSeries", "PRO   0000 202312 [0010]JOHN[0020]SMITH[0030]JANE[0040]123456789;RET   1040 202312 [0100]5000")]
        [InlineData("EvlaVo", "PRO   0000 202312 [0010]JOHN[0020]SMITH[0030]JANE[0040]123456789;RET   1040 202312 [0100]5000.00")]
        [InlineData("TaxWise", "PRO   0000 202312 [0010]JOHN[0020]SMITH[0030]JANE[0040]123456789;RET   1040 202312 [0100]5000")]
        [InlineData("Drake_Business", "PRO   0000 202312 [0040]987654321[0050]ACME INC;RET   1120 1 [0100]150000")]
        [InlineData("ProSeries_Business", "PRO   0000 202312 [0040]987654321[0050]ACME INC;RET   1120 1 [0100]150000")]
        [InlineData("EvlaVo_Business", "PRO   0000 202312 [0040]987654321[0050]ACME INC;RET   1120 1 [0100]150000")]
        [InlineData("TaxWise_Business", "PRO   0000 202312 [0040]987654321[0050]ACME INC;RET   1120 1 [0100]150000")]
        public void EachProductMapCarriesIdentityAndAnAmount(string product, string expected)
        {
            string folder = Samples.NewFolder();
            string target = Path.Combine(folder, "target.txt");
            string ssn = "123456789", ein = "987654321";
            // Each case writes one return in its product's sample format, named after that
            // product's file pattern. The tuples and field codes are passed to Samples as they
            // stand.
            switch (product)
            {
                case "Drake":
                    Samples.Drake(Path.Combine(folder, "SMITH.DI3"), (48, 0, Samples.DrakeIndividual(ssn, "JOHN", "SMITH", "JANE")), (50, 0, "5000"));
                    break;
                case "Drake_Business":
                    Samples.Drake(Path.Combine(folder, "ACME.DC3"), (4, 0, Samples.DrakeBusiness(ein, "ACME INC")), (5, 0, "150000"));
                    break;
                case "ProSeries":
                    Samples.ProSeries(Path.Combine(folder, "SMITH.23I"), "FINFOWKS", "\tTFN,JOHN", "\tTLN,SMITH", "\tSFN,JANE", "\tTSSN," + ssn, "FW2W", "\tWAGES,5000");
                    break;
                case "ProSeries_Business":
                    // Business returns are looked for in the 23Data folder when the folder has none of every type.
                    Directory.CreateDirectory(Path.Combine(folder, "23Data"));
                    Samples.ProSeries(Path.Combine(folder, "23Data", "ACME.23C"), "FINFOWKS", "\tNAME,ACME INC", "\tEIN," + ein, "F1120", "\tL1A,150000");
                    break;
                case "EvlaVo":
                    Samples.EvlaVo(Path.Combine(folder, "SMITH.23.IR_"), "<RETURN VERSION=\"1\"><CLIENT><PRI_FIRST>JOHN</PRI_FIRST><PRI_LAST>SMITH</PRI_LAST>" +
                        "<SEC_FIRST>JANE</SEC_FIRST><PRI_SSN>" + ssn + "</PRI_SSN></CLIENT><W2><WAGES>5000.00</WAGES></W2></RETURN>", "secret");
                    break;
                case "EvlaVo_Business":
                    Samples.EvlaVo(Path.Combine(folder, "ACME.C_1"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1120</BP_TYPE><COMPANY>ACME INC</COMPANY><EIN>" + ein +
                        "</EIN><GROSS>150000</GROSS></CORPS></RETURN>");
                    break;
                case "TaxWise":
                    Samples.TaxWise(Path.Combine(folder, "3I000001.TWI"), "AABF.1,10|JOHN", "AABF.1,11|SMITH", "AABF.1,13|" + ssn, "AABF.1,14|JANE", "W2.1,AAHZ.2,5|5000");
                    break;
                case "TaxWise_Business":
                    Samples.TaxWise(Path.Combine(folder, "3C000001.TWC"), "AAAB.1,4|ACME INC", "AAAB.1,5|" + ein, "AAAB.1,20|150000");
                    break;
            }

            // Three arguments make the child run ConvertAllReturns on the folder and write the
            // target file; the map rows it prints are not read here.
            ConvertProcess.Run(product, folder, target);

            string line = File.ReadAllLines(target).Single();
            // Business lines are checked against the EIN in the TIN column, individual ones
            // against the SSN.
            Assert.Equal(expected.Split(';'), ConverterTests.Lines(Util.DecryptStringFromBase64_Aes(line), product.EndsWith("Business") ? ein : ssn));
        }
    }
}
