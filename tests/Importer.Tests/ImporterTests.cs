using System.IO;
using Converter;
using ConverterUtil;
using Importer;
using Tests;
using Xunit;

namespace Importer.Tests
{
    public class ImporterTests
    {
        /// <summary>
        /// An individual return with ID 123456789 and business returns 987654321 (1120),
        /// 876543210 (1120S) and 765432109 (1065) of the product, each with one form beside the
        /// identity; for Drake also a file that gives no client and one without an ID.
        /// </summary>
        private static string Folder(Products product)
        {
            string f = Samples.NewFolder();
            switch (product)
            {
                case Products.Drake:
                case Products.Drake_Business:
                    Samples.Drake(Path.Combine(f, "A.DI3"), (48, 0, Samples.DrakeIndividual("123456789", "JOHN", "SMITH", "JANE")), (10, 0, "W2 DATA"));
                    Samples.Drake(Path.Combine(f, "B.DC3"), (4, 0, Samples.DrakeBusiness("987654321", "ACME INC")), (10, 0, "BS DATA"));
                    Samples.Drake(Path.Combine(f, "C.DS3"), (4, 0, Samples.DrakeBusiness("876543210", "SUBS INC")));
                    Samples.Drake(Path.Combine(f, "D.DP3"), (4, 0, Samples.DrakeBusiness("765432109", "PARTNERS")));
                    // This file has no records and F.DC3 below has no identity; neither may appear
                    // in the return list.
                    Samples.Drake(Path.Combine(f, "E.DI3"));
                    Samples.Drake(Path.Combine(f, "F.DC3"), (10, 0, "NO IDENTITY"));
                    break;
                case Products.TaxWise:
                case Products.TaxWise_Business:
                    Samples.TaxWise(Path.Combine(f, "3I000001.TWI"), "AABF.1,10|JOHN", "AABF.1,11|SMITH", "AABF.1,13|123456789", "AABF.1,14|JANE", "W2.1,AAGK.2,5|5000");
                    Samples.TaxWise(Path.Combine(f, "3C000002.TWC"), "AAAB.1,4|ACME INC", "AAAB.1,5|987654321");
                    Samples.TaxWise(Path.Combine(f, "3S000003.TWS"), "AAAB.1,4|SUBS INC", "AAAB.1,5|876543210");
                    // The partnership EIN sits in field 7, not field 5 as for the other business
                    // types.
                    Samples.TaxWise(Path.Combine(f, "3P000004.TWP"), "AAAB.1,4|PARTNERS", "AAAB.1,7|765432109");
                    break;
                case Products.ProSeries:
                case Products.ProSeries_Business:
                    // The W2 comes before FINFOWKS and its wages are "???"; reshaping moves
                    // FINFOWKS to the front and blanks the value, keeping it in OLDDATA.
                    Samples.ProSeries(Path.Combine(f, "SMITH.23I"), "W2.01", "\tWAGES,???", "FINFOWKS", "\tTFN,JOHN", "\tTLN,SMITH", "\tSFN,JANE", "\tTSSN,123456789");
                    Samples.ProSeries(Path.Combine(f, "ACME.23C"), "FINFOWKS", "\tNAME,ACME INC", "\tEIN,987654321");
                    Samples.ProSeries(Path.Combine(f, "SUBS.23S"), "FINFOWKS", "\tNAME,SUBS INC", "\tEIN,876543210");
                    Samples.ProSeries(Path.Combine(f, "PART.23P"), "FINFOWKS", "\tNAME,PARTNERS", "\tEIN,765432109");
                    break;
                default:
                    Samples.EvlaVo(Path.Combine(f, "SMITH.23.IR_"), "<RETURN VERSION=\"1\"><CLIENT><PRI_FIRST>JOHN</PRI_FIRST><PRI_LAST>SMITH</PRI_LAST><SEC_FIRST>JANE</SEC_FIRST><PRI_SSN>123456789</PRI_SSN></CLIENT><W2><WAGES>5000.00</WAGES></W2></RETURN>", "secret");
                    Samples.EvlaVo(Path.Combine(f, "ACME.C_1"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1120</BP_TYPE><COMPANY>ACME INC</COMPANY><EIN>987654321</EIN></CORPS><CORP_L><CASH>100</CASH></CORP_L></RETURN>");
                    Samples.EvlaVo(Path.Combine(f, "SUBS.C_2"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1120S</BP_TYPE><COMPANY>SUBS INC</COMPANY><EIN>876543210</EIN></CORPS></RETURN>");
                    Samples.EvlaVo(Path.Combine(f, "PART.C_3"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1065</BP_TYPE><COMPANY>PARTNERS</COMPANY><EIN>765432109</EIN></CORPS></RETURN>");
                    break;
            }
            return f;
        }

        [Theory]
        [InlineData(Products.Drake, "123456789", "123456789", ProductTypes.Individual, "/TAXRETURN[@TAXTYPE='1040']/TAXFORM[@NAME='10']/FORMDATA")]
        [InlineData(Products.Drake_Business, "765432109;876543210;987654321", "987654321", ProductTypes.Business, "/TAXRETURN[@TAXTYPE='1120']/TAXFORM[@NAME='10']/FORMDATA")]
        [InlineData(Products.ProSeries, "123456789", "123456789", ProductTypes.Individual, "/TAXRETURN[TAXFORM[1]/@NAME='FINFOWKS']/TAXFORM[@NAME='W21']/FIELD[@DATA=''][@OLDDATA='???']")]
        [InlineData(Products.ProSeries_Business, "765432109;876543210;987654321", "765432109", ProductTypes.Business, "//TAXFORM[@NAME='FINFOWKS']/FIELD[@NAME='PEI_CORPTYPE'][@DATA='1']")]
        [InlineData(Products.EvlaVo, "123456789", "123456789", ProductTypes.Individual, "//TAXFORM[@NAME='W2']/FIELD[@NAME='wages'][@DATA='5000.00']")]
        [InlineData(Products.EvlaVo_Business, "765432109;876543210;987654321", "987654321", ProductTypes.Business, "//TAXFORM[@NAME='BALANCESHEET'][@OLDNAME='CORP_L']/FIELD[@NAME='cash']")]
        [InlineData(Products.TaxWise, "123456789", "123456789", ProductTypes.Individual, "//TAXFORM[@NAME='AABF'][@FORM_NUMBER='21']/FIELD[@NAME='13'][@DATA='123456789']")]
        [InlineData(Products.TaxWise_Business, "765432109;876543210;987654321", "765432109", ProductTypes.Business, "//TAXFORM[@NAME='1065'][@TW_NAME='AAAB']/FIELD[@NAME='7']")]
        public void ImporterListsAndReshapesReturns(Products product, string ids, string id, ProductTypes type, string reshaped)
        {
            var importer = ReturnConverter.GetImporter(product, Folder(product));
            Assert.True(importer.Initialized);
            // IDs come in ascending order. A business importer lists the 1120, 1120S and 1065
            // returns together, and the Drake files without a client or an ID are left out.
            Assert.Equal(ids, string.Join(";", importer.GetReturnList()));

            var ret = importer.GetReturn(id);
            Assert.Equal(id, ret.Tin);
            Assert.Equal(type, ret.productType);
            // Each path pins one reshaping: Drake names forms by record number under TAXTYPE,
            // ProSeries joins form name and instance ("W2.01" to "W21"), EvlaVo renames CORP_L to
            // BALANCESHEET and lowercases field names, and TaxWise business names the form after
            // the return type and keeps TW_NAME.
            Assert.NotNull(ret.Data.SelectSingleNode(reshaped));
            // An unknown TIN gives null rather than an exception.
            Assert.Null(importer.GetReturn("111111111"));
        }
    }
}
