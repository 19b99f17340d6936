/*
 * Tests each product's view loader on its own: every test writes sample returns through Samples
 * into a fresh temp folder, loads them for one SysType, and checks the client identity fields and
 * the XML that ToXML gives, parsed by Root. The Drake, TaxWise, ProSeries and EvlaVo tests also
 * cover folder walking, leftover temp files, character decoding and values holding commas, and the
 * last test round-trips each client list through ToString and FromString and checks that each list
 * refuses another product's string.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Xunit;
using Tests;

namespace Views.Tests
{
    public class ViewTests
    {
        /// <summary>
        /// ToXML output is parsed from its first '&lt;' on, so any text ahead of the markup is
        /// dropped before XDocument.Parse sees it.
        /// </summary>
        private static XElement Root(string xml)
        {
            return XDocument.Parse(xml.Substring(xml.IndexOf('<'))).Root;
        }

        [Fact]
        public void DrakeLoadsReturnsOutsideArchiveWithIdentityPerType()
        {
            string folder = Samples.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            Directory.CreateDirectory(Path.Combine(folder, "Archive"));
            // The second block has pre-ID 2 and a body of exactly 1022 characters ("second RENÉE"
            // padded to 1020 plus "ZZ"), so the whole record body is filled, and É checks the code
            // page 1252 decoding.
            Samples.Drake(Path.Combine(folder, "sub", "A.DI3"), (48, 0, Samples.DrakeIndividual("123456789", "JOHN", "SMITH", "JANE")), (48, 2, "second RENÉE".PadRight(1020) + "ZZ"));
            // A return under a folder named Archive must be skipped when its parent folder is
            // loaded, but found when the Archive folder itself is loaded at the end.
            Samples.Drake(Path.Combine(folder, "Archive", "B.DI3"), (48, 0, Samples.DrakeIndividual("222222222", "OLD", "ONE", "")));
            Samples.Drake(Path.Combine(folder, "C.DC3"), (4, 0, Samples.DrakeBusiness("987654321", "ACME INC")));
            // A file without a Drake extension must be ignored rather than break the load.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a return");

            var loader = new DTaxView23.DTaxLoader23();
            var individuals = loader.Load(folder);
            // Only sub/A.DI3 counts: subfolders are searched, Archive and the business file C.DC3
            // are not part of an individual load.
            Assert.Single(individuals);
            var client = individuals.Item(0);
            Assert.Equal(new[] { "123456789", "JOHN", "SMITH", "JANE" }, new[] { client.ID, client.TPFirstName, client.LastName, client.SPFirstName });
            var root = Root(client.ToXML());
            Assert.Equal("1040", (string)root.Attribute("TAXTYPE"));
            // The pre-ID 0 block is expected as form "48" and the pre-ID 2 block as "48-2", with
            // INSTANCEMAJOR 1 and 2 in file order.
            Assert.Equal(new[] { "48/1", "48-2/2" }, root.Elements("TAXFORM").Select(f => f.Attribute("NAME").Value + "/" + f.Attribute("INSTANCEMAJOR").Value));
            Assert.StartsWith("\t", root.Element("TAXFORM").Element("FORMDATA").Value);
            // FORMDATA is a tab followed by the full 1022-byte body with its padding kept:
            // "\tsecond RENÉE" padded to 1021 plus "ZZ" gives 1023 characters.
            Assert.Equal("\tsecond RENÉE".PadRight(1021) + "ZZ", root.Elements("TAXFORM").Last().Element("FORMDATA").Value);

            var corporations = loader.Load(folder, DTaxView23.modConstants.SysType.Corporation);
            var business = corporations.Item(0);
            Assert.Equal(new[] { "987654321", "ACME INC" }, new[] { business.ID, business.BusinessName });
            // No .DP3 file exists, so a partnership load yields an empty list rather than an
            // error.
            Assert.Empty(loader.Load(folder, DTaxView23.modConstants.SysType.Partnership));
            Assert.Equal("222222222", loader.Load(Path.Combine(folder, "Archive")).Item(0).ID);
        }

        [Fact]
        public void TaxWiseLoadsThroughTheDecryptorAndRemovesLeftovers()
        {
            string folder = Samples.NewFolder();
            // Field 20 is written empty yet expected as "1" in the XML, and the two comma-led
            // lines open nested forms: "W2.1,AAHZ.2,5|5000" must become form AAHZ whose PARENTFORM
            // is W2 and whose PARENTMULT is 1, taken from W2.1 rather than AAHZ.2.
            Samples.TaxWise(Path.Combine(folder, "3I000001.TWI"), "AABF.1,10|JOHN", "AABF.1,11|SMITH", "AABF.1,13|123456789", "AABF.1,14|JANE", "AABF.1,20|", "AABF.1,30|RENÉE", "W2.1,AAHZ.2,5|5000", "AAGB.1,AAGK.1,5|DESK");
            // The value after '|' holds a comma, which must survive whole as the business name.
            Samples.TaxWise(Path.Combine(folder, "3C000002.TWC"), "AAAB.1,4|ACME, INC", "AAAB.1,5|987654321");
            string leftover = Path.Combine(folder, "3I000003.TMP_UTS");
            // A leftover TMP_UTS file with its own ID must be deleted by the load and never appear
            // as a client.
            File.WriteAllText(leftover, "AABF.1,13|999999999");

            var loader = new TTaxView23.TTaxLoader23();
            var clients = loader.Load(folder, TTaxView23.modConstants.SysType.Individual);
            Assert.False(File.Exists(leftover));
            Assert.Single(clients);
            var client = clients.Item(0);
            Assert.Equal(new[] { "123456789", "JOHN", "SMITH", "JANE" }, new[] { client.ID, client.TPFirstName, client.LastName, client.SPFirstName });
            var root = Root(client.ToXML());
            var aabf = root.Elements("TAXFORM").First(f => (string)f.Attribute("NAME") == "AABF");
            Assert.Equal("1", aabf.Elements("FIELD").First(f => (string)f.Attribute("NAME") == "20").Attribute("DATA").Value);
            Assert.Equal("RENÉE", aabf.Elements("FIELD").First(f => (string)f.Attribute("NAME") == "30").Attribute("DATA").Value);
            var nested = root.Elements("TAXFORM").First(f => (string)f.Attribute("NAME") == "AAHZ");
            Assert.Equal(new[] { "PARENTFORM=W2", "PARENTMULT=1", "5=5000" }, nested.Elements("FIELD").Select(f => f.Attribute("NAME").Value + "=" + f.Attribute("DATA").Value));
            var asset = root.Elements("TAXFORM").First(f => (string)f.Attribute("NAME") == "AAGK");
            Assert.Equal(new[] { "PARENTFORM=AAGB", "PARENTMULT=1", "5=DESK" }, asset.Elements("FIELD").Select(f => f.Attribute("NAME").Value + "=" + f.Attribute("DATA").Value));
            // No TMP_UTS file of any name may remain, so the loader's own temporary files are
            // removed as well.
            Assert.Empty(Directory.GetFiles(folder, "*TMP_UTS"));

            var business = loader.Load(folder, TTaxView23.modConstants.SysType.Corporation).Item(0);
            Assert.Equal(new[] { "987654321", "ACME, INC" }, new[] { business.ID, business.BusinessName });
        }

        [Fact]
        public void ProSeriesLoadsIdentityFromTheInfoBlock()
        {
            string folder = Samples.NewFolder();
            // The identity comes from the FINFOWKS block only: TFN,OTHER under W2.01 must not
            // replace JOHN. WAGES,5,000 checks that only the first comma splits name from value.
            Samples.ProSeries(Path.Combine(folder, "SMITH.23I"), "FINFOWKS.01", "\tTFN,JOHN", "\tTLN,SMITH", "\tSFN,JANE", "\tTSSN,123456789", "W2.01", "\tWAGES,5,000", "\tTFN,OTHER", "W3.01", "\tNAME,RENÉE");
            Samples.ProSeries(Path.Combine(folder, "ACME.23C"), "FINFOWKS.01", "\tNAME,ACME, INC", "\tEIN,987654321");
            // An empty return file must not stop the other files from loading.
            File.WriteAllText(Path.Combine(folder, "EMPTY.23I"), "");

            var loader = new PTaxView23.PSTaxLoader23();
            var clients = loader.Load(folder, PTaxView23.Module1.SysType.Individual);
            // The returned list may hold null entries, so the test takes the one client that is
            // not null.
            var client = Enumerable.Range(0, clients.Count).Select(clients.Item).Single(c => c != null);
            Assert.Equal(new[] { "123456789", "JOHN", "SMITH", "JANE" }, new[] { client.ID, client.TPFirstName, client.LastName, client.SPFirstName });
            // The header W2.01 is expected as form W21, W3.01 as W31.
            var w2 = Root(client.ToXML()).Elements("TAXFORM").Single(f => (string)f.Attribute("NAME") == "W21");
            Assert.Equal("5,000", w2.Element("FIELD").Attribute("DATA").Value);
            Assert.Equal("RENÉE", Root(client.ToXML()).Elements("TAXFORM").Single(f => (string)f.Attribute("NAME") == "W31").Element("FIELD").Attribute("DATA").Value);

            var business = loader.Load(folder, PTaxView23.Module1.SysType.Corporation).Item(0);
            Assert.Equal(new[] { "987654321", "ACME, INC" }, new[] { business.ID, business.BusinessName });
        }

        [Fact]
        public void EvlaVoLoadsArchivesAndKeepsBusinessOfTheAskedType()
        {
            string folder = Samples.NewFolder();
            // Only this archive is password protected; the other three are plain.
            Samples.EvlaVo(Path.Combine(folder, "SMITH.23.IR_"), "<RETURN VERSION=\"1\"><CLIENT><PRI_FIRST>JOHN</PRI_FIRST><PRI_LAST>SMITH</PRI_LAST><SEC_FIRST>JANE</SEC_FIRST><PRI_SSN>123456789</PRI_SSN></CLIENT><W2><WAGES>5000.00</WAGES></W2></RETURN>", "secret");
            Samples.EvlaVo(Path.Combine(folder, "ACME.C_1"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1120</BP_TYPE><COMPANY>ACME INC</COMPANY><EIN>987654321</EIN></CORPS></RETURN>");
            Samples.EvlaVo(Path.Combine(folder, "PART.C_2"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1065</BP_TYPE><COMPANY>PARTNERS</COMPANY><EIN>111111111</EIN></CORPS></RETURN>");
            // A file with the archive extension that is not a zip must be skipped without failing
            // the load.
            File.WriteAllText(Path.Combine(folder, "BROKEN.23.IR_"), "not an archive");

            var loader = new TSTaxView23.TSTaxLoader23();
            var clients = loader.Load(folder, TSTaxView23.modConstants.SysType.Individual);
            Assert.Single(clients);
            var client = clients.Item(0);
            Assert.Equal(new[] { "123456789", "JOHN", "SMITH", "JANE" }, new[] { client.ID, client.TPFirstName, client.LastName, client.SPFirstName });
            var forms = Root(client.ToXML()).Elements("TAXFORM").ToList();
            Assert.Contains(forms, f => (string)f.Attribute("NAME") == "W2" && f.Elements("FIELD").Any(x => (string)x.Attribute("DATA") == "5000.00"));

            var corporations = loader.Load(folder, TSTaxView23.modConstants.SysType.Corporation);
            // ACME.C_1 and PART.C_2 share the .C_ extension pattern, yet a corporation load
            // returns only the 1120 return, so the type is taken from BP_TYPE inside the XML.
            Assert.Equal(new[] { "987654321/ACME INC" }, corporations.Cast<TSTaxView23.TSTaxClient>().Select(c => c.ID + "/" + c.BusinessName));
        }

        [Fact]
        public void EvlaVoReadsEveryReturnShapeWholeAndLeavesNoExtractedFiles()
        {
            string folder = Samples.NewFolder();
            // Both individual archives use one random entry name, so the check further down can
            // look for that name in every temp subfolder after the load.
            string entry = Guid.NewGuid().ToString("N") + ".xml";
            // The XML starts with a declaration and a line break and holds a comment node, and the
            // É travels as UTF-8; all of it must load with the name and wages intact.
            Samples.EvlaVo(Path.Combine(folder, "JOSE.23.IR_"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<RETURN VERSION=\"1\"><!-- saved --><CLIENT><PRI_FIRST>JOS\u00c9</PRI_FIRST><PRI_SSN>111111111</PRI_SSN></CLIENT><W2><WAGES>12.5</WAGES></W2></RETURN>", null, entry);
            // A RETURN element without a VERSION attribute must still load.
            Samples.EvlaVo(Path.Combine(folder, "PLAIN.23.IR_"), "<RETURN><CLIENT><PRI_SSN>222222222</PRI_SSN></CLIENT></RETURN>", null, entry);
            // A business archive without BP_TYPE or EIN must not show up in the partnership list
            // below.
            Samples.EvlaVo(Path.Combine(folder, "NOTYPE.C_1"), "<RETURN VERSION=\"1\"><CORPS><COMPANY>NO TYPE</COMPANY></CORPS></RETURN>");
            Samples.EvlaVo(Path.Combine(folder, "PART.C_2"), "<RETURN VERSION=\"1\"><CORPS><BP_TYPE>1065</BP_TYPE><COMPANY>SMITH, JONES</COMPANY><EIN>111111111</EIN></CORPS></RETURN>");

            var loader = new TSTaxView23.TSTaxLoader23();
            // Clients are ordered by ID because the test makes no claim about the loader's file
            // order.
            var clients = loader.Load(folder, TSTaxView23.modConstants.SysType.Individual).Cast<TSTaxView23.TSTaxClient>().OrderBy(c => c.ID).ToList();
            Assert.Equal(new[] { "111111111", "222222222" }, clients.Select(c => c.ID));
            var root = Root(clients[0].ToXML());
            Assert.Equal("JOS\u00c9", (string)root.Attribute("TPFIRSTNAME"));
            Assert.Equal("12.5", root.Elements("TAXFORM").Single(f => (string)f.Attribute("NAME") == "W2").Element("FIELD").Attribute("DATA").Value);
            // No temp subfolder may still hold an extracted copy of the entry after loading.
            Assert.DoesNotContain(Directory.GetDirectories(Path.GetTempPath()), d => File.Exists(Path.Combine(d, entry)));

            var partners = loader.Load(folder, TSTaxView23.modConstants.SysType.Partnership);
            // The partnership name holds a comma and must come back unchanged.
            Assert.Equal(new[] { "111111111/SMITH, JONES" }, partners.Cast<TSTaxView23.TSTaxClient>().Select(c => c.ID + "/" + c.BusinessName));
        }

        [Fact]
        public void ClientListsRoundTripAndRefuseOtherTypes()
        {
            var drake = new DTaxView23.DTaxClients();
            drake.Add(new DTaxView23.DTaxClient { ID = "1" });
            var taxWise = new TTaxView23.TTaxClients();
            taxWise.Add(new TTaxView23.TTaxClient { ID = "2" });
            var proSeries = new PTaxView23.PSTaxClients();
            proSeries.Add(new PTaxView23.PSTaxClient { ID = "3" });
            var evlaVo = new TSTaxView23.TSTaxClients();
            evlaVo.Add(new TSTaxView23.TSTaxClient { ID = "4" });

            // Each product's client list must read back what its own ToString wrote, here checked
            // by the ID of the single client.
            Assert.Equal("1", drake.FromString(drake.ToString()).Item(0).ID);
            Assert.Equal("2", taxWise.FromString(taxWise.ToString()).Item(0).ID);
            Assert.Equal("3", proSeries.FromString(proSeries.ToString()).Item(0).ID);
            Assert.Equal("4", evlaVo.FromString(evlaVo.ToString()).Item(0).ID);

            string foreign = drake.ToString();
            // A Drake list string is refused by the three other lists with a
            // SerializationException, and the Drake list refuses a TaxWise string, so one
            // product's saved list cannot load as another's.
            Assert.Throws<SerializationException>(() => taxWise.FromString(foreign));
            Assert.Throws<SerializationException>(() => proSeries.FromString(foreign));
            Assert.Throws<SerializationException>(() => evlaVo.FromString(foreign));
            Assert.Throws<SerializationException>(() => drake.FromString(taxWise.ToString()));
        }
    }
}
