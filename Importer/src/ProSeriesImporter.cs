/*
 * Loads client returns through PSTaxLoader23, lists their IDs, and turns one chosen return into an
 * ImportReturn after rewriting its XML. GetReturn serializes the client to XML, reads the TAXTYPE
 * attribute to set the ReturnType field and a PEI_CORPTYPE code, then runs a fixed chain of
 * PreProcess methods: one chain for 1040 returns and another for 1120, 1120S and 1065 returns.
 * Those steps add PEI_-prefixed fields, attributes and cloned forms, and rename excluded forms
 * with a _DNC suffix. Source fields stay in place unless a step renames them. Compute answers
 * formula requests such as ASSET.CLASS and reads ReturnType, so its type-dependent answers follow
 * the most recent GetReturn call. The debug flag and the lookup maps are static and shared by
 * every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using PTaxView23;
using System.Xml;
using System.Xml.XPath;

using ConverterUtil;
using System.Configuration;
using System.Globalization;

namespace Importer
{
    public class ProSeriesImporter : IImporter
    {
        /// <summary>
        /// Created anew by each Initialize call and then reused by every LoadClients call that
        /// follows it, once per system type.
        /// </summary>
        private PSTaxLoader23 Loader;
        /// <summary>
        /// Also recreated by Initialize, so a second call drops the returns loaded before. It
        /// gathers returns in load order: individual returns first, then corporation, S corporation
        /// and partnership returns when both product types are requested. Initialized,
        /// GetReturnList and GetReturn all read from it.
        /// </summary>
        private PSTaxClients Clients;

        /// <summary>
        /// Prefix for the names of fields and forms that the preprocessing adds or renames. The
        /// same string is built into many literal names below, such as PEI_NonDep_ and
        /// PEI_FOREIGN_COUNTRY, so changing it here does not change those literals.
        /// </summary>
        private const string PEIPrefix = "PEI_";
        /// <summary>
        /// Name of the form GetReturn requires. A return without it is rejected, PEI_CORPTYPE is
        /// written to it, and it is moved to the front of TAXRETURN before the other steps run.
        /// </summary>
        private const string FINFOWKS = "FINFOWKS";
        /// <summary>
        /// Main form name for the 8825 activities in PreProcessAssets. PreProcess8825Record also
        /// uses it as the base of the PEI_F8825WKS copy, and PreProcessDomesticForeignAddress reads
        /// that copy later.
        /// </summary>
        private const string F8825 = "F8825WKS";
        /// <summary>
        /// Used as a switch label in PreProcessAssets, so it has to stay a compile-time constant.
        /// </summary>
        private const string F4835 = "F4835";
        private const string F8825_FARM_WKS = "F4835";
        /// <summary>
        /// Destination form for other-expense descriptions from rental activities.
        /// PreProcessMainFormRentalActivityOtherExpenses adds rows to it with code 04, and
        /// PreProcess8825Record adds rows with code 29.
        /// </summary>
        private const string FPEI_8825_OTHER_EXP = PEIPrefix + "8825_OTHER_EXP";
        /// <summary>
        /// These two values are written by PreProcessBusinessK1INFO1065 in place of a partner's TY_
        /// value when FGOV_ data exists for that partner. They also appear as keys of the
        /// TypeOfPartner static map, so the replaced value still has an entry there.
        /// </summary>
        private const string PEI_FGOV = PEIPrefix + "FGOV";
        private const string PEI_NOMINEE_FGOV = PEIPrefix + "NOM_FGOV";
   
        /// <summary>
        /// Set by GetReturn from the TAXTYPE attribute before any preprocessing runs. Many
        /// PreProcess methods and Compute branch on it. A return with an unsupported TAXTYPE leaves
        /// it unchanged, so it keeps the type of the previous return until a supported one is read.
        /// </summary>
        private ReturnTypes ReturnType;

        /// <summary>
        /// Reports the static debug flag. Any constructor can turn it on, and nothing in this class
        /// turns it off again.
        /// </summary>
        public static bool isDebug()
        {
            return debugProSeries;
        }

        public ImportReturn currentReturn { get; set; }

        // private variables
        static private bool debugProSeries = false;

        /// <summary>
        /// One logger named Importer, shared by every instance.
        /// </summary>
        static ILog Log = LogManager.GetLogger("Importer");

        /// <summary>
        /// Built by the first Initialize call that gets past loading, then reused by every later
        /// instance. GetReturn adds references to these inner dictionaries to each return's own map
        /// collection.
        /// </summary>
        static private Dictionary<string, Dictionary<string, string>> _StaticMaps = null;

        #region Struct defines
        /// <summary>
        /// One row source for PreProcessOtherAssetsAndLiabilities. Fields on SourceForm whose names
        /// start with DescName give the descriptions. The field named EOY_AmtName plus the same
        /// suffix gives the amount. Both are appended with Code to DestForm.
        /// </summary>
        private struct OtherAssetsAndLiabsSource
        {
            public String SourceForm;
            public String DestForm;
            public String DescName;
            public String EOY_AmtName;
            public String Code;
        }

        /// <summary>
        /// One owners-equity check. If no field on SourceFormName that starts with any DataNames
        /// prefix holds a value other than blank or 0, the EquityAmountName field of MainFormName
        /// is copied to PEI_OwnersEquityAmount on that main form.
        /// </summary>
        private struct OwnersEquitySource
        {
            public string[] DataNames;
            public string SourceFormName;
            public string MainFormName;
            public string EquityAmountName;
        }
        #endregion

// Initializers
        public ProSeriesImporter(string productFolder)
        {
            // The DebugProSeries app setting is compared in lower case, so True and TRUE also
            // enable debugging. The flag is static, so one instance created with the setting on
            // turns on debug logging and the Util.SaveReturn dumps in GetReturn for every
            // instance.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugProSeries"]) && ConfigurationManager.AppSettings["DebugProSeries"].ToLower() == "true")
            {
                debugProSeries = true;           
            }

            Initialize(productFolder, ProductTypes.Individual);
        }

        /// <summary>
        /// Performs the same configuration check as the single-argument constructor, then loads
        /// only the product types asked for.
        /// </summary>
        public ProSeriesImporter(string productFolder, ProductTypes type)
        {
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugProSeries"]) && ConfigurationManager.AppSettings["DebugProSeries"].ToLower() == "true")
            {
                debugProSeries = true;
            }

            Initialize(productFolder, type);
        }

        #region public methods        
        // Implementing interface IImporter
        public bool Initialized
        { get { return (Clients != null && Clients.Count > 0); } }

        /// <summary>
        /// Defaults to individual returns, as the single-argument constructor does.
        /// </summary>
        public void Initialize(string productFolder)
        {
            Initialize(productFolder, ProductTypes.Individual);
        }

        /// <summary>
        /// Individual returns load first and business returns after, so Clients holds them in that
        /// order. A failure in any LoadClients call ends the whole load. Returns added before the
        /// failure remain in Clients, but the exception is rethrown, so a constructor that called
        /// this does not complete.
        /// </summary>
        public void Initialize(string productFolder, ProductTypes type)
        {
            Log.InfoFormat("ProSeriesImporter Initializing with folder {0}", productFolder);
            Loader = new PSTaxLoader23();
            Clients = new PSTaxClients();

            try
            {
                if (type == ProductTypes.Individual ||
                    type == ProductTypes.Both)
                {
                    // Load Ind Clients
                    LoadClients(Module1.SysType.Individual, productFolder);
                }

                if (type == ProductTypes.Business ||
                    type == ProductTypes.Both)
                {
                    // Load Corporate clients
                    LoadClients(Module1.SysType.Corporation, productFolder);

                    // Load S corporation clients
                    LoadClients(Module1.SysType.SCorporation, productFolder);

                    // Load partnership clients
                    LoadClients(Module1.SysType.Partnership, productFolder);
                }

                if (Clients == null)
                    Log.Warn("No tax return files loaded");
                else
                    Log.DebugFormat("ProSeriesImporter Initialized. {0} files loaded.", Clients.Count);
            }
            catch (Exception ex)
            {
                // LoadClients already logs and wraps its own failures. An error there is therefore
                // logged twice and reaches the caller wrapped in two exceptions that carry the
                // same message.
                Log.ErrorFormat("{0} caught loading data: {1}\r\n{2}", ex.GetType().Name, ex.Message, ex);

                throw new Exception("Unable to load data", ex);
            }

            // The maps are built only while _StaticMaps is still null, so later Initialize calls
            // reuse the first set. An exception in the load above exits before this point and
            // leaves the maps unbuilt for the next attempt.
            if (_StaticMaps == null)
            {
                _StaticMaps = new Dictionary<string, Dictionary<string, string>>();
                // CONTACT and CONTACTSP differ only in which cell phone label maps to CELL PHONE:
                // the taxpayer's in CONTACT and the spouse's in CONTACTSP. Labels that map to an
                // empty string are still present as keys, with blank targets.
                _StaticMaps.Add("CONTACT", new Dictionary<string, string>()
                       { {"Home phone",       "HOME PHONE"},
                         {"Taxpayer work phone",     ""},
                         {"Taxpayer cell phone",     "CELL PHONE"},
                         {"Spouse work phone",       ""},
                         {"Spouse cell phone",       ""}
                       });
                _StaticMaps.Add("CONTACTSP", new Dictionary<string, string>()
                       { {"Home phone",       "HOME PHONE"},
                         {"Taxpayer work phone",     ""},
                         {"Taxpayer cell phone",     ""},
                         {"Spouse work phone",       ""},
                         {"Spouse cell phone",       "CELL PHONE"}
                       });
                // J maps to empty here. GetReturn adds a separate per-return TSJTOTIN map in which
                // T and J both give the return ID and S gives the spouse SSN.
                _StaticMaps.Add("TSJ", new Dictionary<string, string>()
                       { {"T",       "T"},
                         {"S",       "S"},
                         {"J",       ""}

                       });
                  // A blank value, a single space and the literal text NULL all map to an empty
                  // string. The same three keys appear in SHEntityType and TypeOfPartner.
                  _StaticMaps.Add("EntityType", new Dictionary<string, string>()
                       { {"Foreign Corp",              "CORPORATION"},
                         {"Domestic Corp",         "CORPORATION"},
                         {"Partnership",          "PARTNERSHIP"},
                         {"Trust",                "TRUST"},
                         {"Tax-Exempt Org",       "TAX-EXEMPT ORG"}, 
                         {" ",                        string.Empty}, 
                         {string.Empty,        string.Empty},
                         {"NULL",                  string.Empty} 
                       });
                    // One-letter shareholder codes. O joins the blank keys in mapping to an empty
                    // string.
                    _StaticMaps.Add("SHEntityType", new Dictionary<string, string>()
                       { 
                         {"I",                        "INDIVIDUAL"},
                         {"E",                        "ESTATE"},
                         {"S",                        "DISREGARDED ENTITY"},
                         {"T",                        "TRUST"},
                         {"X",                        "EXEMPT ORGANIZATION"}, 
                         {"O",                        string.Empty}, 
                         {" ",                        string.Empty}, 
                         {string.Empty,               string.Empty},
                         {"NULL",                     string.Empty} 
                       });

                     // Partner type codes. The PEI_FGOV and PEI_NOM_FGOV keys are not read from
                     // the source; PreProcessBusinessK1INFO1065 writes them in place of TY_ for
                     // partners with FGOV_ data, and they resolve here. R and T both give TRUST.
                     _StaticMaps.Add("TypeOfPartner", new Dictionary<string, string>()
                       { 
                         {"I",                        "INDIVIDUAL"},
                         {"C",                        "CORPORATION"},
                         {"S",                        "S CORPORATION"},
                         {"GP",                       "GENERAL PARTNERSHIP"},
                         {"LP",                       "LIMITED PARTNERSHIP"}, 
                         {"LLP",                      "LIMITED LIABILITY PARTNERSHIP"}, 
                         {"DE",                       "DISREGARDED ENTITY"}, 
                         {"LLCP",                     "LLC PARTNERSHIP"},
                         {"LLCC",                     "LLC CORPORATION"},
                         {"X",                        "EXEMPT ORGANIZATION"},
                         {"E",                        "ESTATE"},
                         {"T",                        "TRUST"},
                         {"R",                        "TRUST"},
                         {"NI",                       "NOMINEE I"},
                         {"NC",                       "NOMINEE C"},
                         {"NS",                       "NOMINEE S CORP"},
                         {"NE",                       "NOMINEE ESTATE"},
                         {"NT",                       "NOMINEE TRUST"},
                         {"NGP",                      "NOMINEE GENERAL PARTNERSHIP"},
                         {"NLP",                      "NOMINEE LIMITED PARTNERSHIP"},
                         {"NLLP",                     "NOMINEE LLP"},
                         {"NDE",                      "NOMINEE DE"},
                         {"NLLCP",                    "NOMINEE LLC PARTNERSHIP"},
                         {"NLLCC",                    "NOMINEE LLC CORP"},
                         {"NX",                       "NOMINEE E"},
                         {"NR",                       "NOMINEE IRA"},
                         {PEI_FGOV,                   "FOREIGN GOVERNMENT"},
                         {PEI_NOMINEE_FGOV,                   "NOMINEE FGOV"},
                         {" ",                        string.Empty}, 
                         {string.Empty,               string.Empty},
                         {"NULL",                     string.Empty} 
                       });
                   
            }
         }

        /* PS Specific */
        private void LoadClients(Module1.SysType sysType, string productFolder)
        {
            // Adds the returns of one system type to Clients. If the given folder yields nothing,
            // the method retries once in a subfolder, unless the folder already ends in DATA.
            try
            {
                var Clis = Loader.Load(productFolder, sysType);
                // A null result and an empty collection both count as nothing found and trigger
                // the retry.
                if (Clis == null || Clis.Count == 0)
                {
                    // Try to append the data directory
                    if (!productFolder.ToUpper().EndsWith("DATA"))
                    {
                        // ToUpper makes the DATA test case-insensitive. The subfolder name joins
                        // TAX_YEAR_YY and Data, after a backslash. productFolder is a parameter,
                        // so the appended path is not carried over: each LoadClients call starts
                        // again from the folder Initialize received.
                        productFolder += "\\" + Util.TAX_YEAR_YY + "Data";

                        Log.DebugFormat("Looking for data in {0}", productFolder);
                        Clis = Loader.Load(productFolder, sysType);
                    }
                }

                // A null after the retry means there are no returns of this type. This is not an
                // error, and Clients is left as it was.
                if (Clis != null)
                {
                    foreach (PSTaxClient Cli in Clis)
                    {
                        if (debugProSeries)
                        {
                            Log.DebugFormat("Adding {0} return ID {1}", sysType.ToString(), Cli.ID ?? "<null>");
                        }
                        // Returns with a null ID are still added here. GetReturnList skips them
                        // later, and GetReturn cannot match them by a non-null ID.
                        Clients.Add(Cli);
                    }
                    Log.DebugFormat("{0} {1} clients loaded", Clis.Count, sysType.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("{0} caught loading data: {1}\r\n{2}", ex.GetType().Name, ex.Message, ex);
                throw new Exception("Unable to load data", ex);
            }
         }


        /// <summary>
        /// Returns null rather than an empty list when nothing is loaded, because Initialized is
        /// false whenever Clients is empty.
        /// </summary>
        public List<string> GetReturnList()
        { Log.Debug("ProSeriesImporter.GetReturnList");
            if (! Initialized)
            { return null; }

            List<string> list = new List<string>();

            for (int idx = 0; idx < Clients.Count; idx++)
            {
                PSTaxClient Cli = Clients.Item(idx);
                // A client with a null ID is skipped with an info message. The position shown in
                // the message is 1-based.
                if (Cli.ID == null)
                {
                    Log.InfoFormat("Skipping empty return ({0} of {1})", idx + 1, Clients.Count);
                    continue;
                }

                list.Add(Cli.ID);
             }

            Log.Debug("ProSeriesImporter.GetReturnList sorting list");
            // List.Sort uses the default string comparer, so IDs are ordered by the current
            // culture's rules, not in Clients order. Duplicate IDs are kept and end up next to
            // each other.
            list.Sort();

            Log.InfoFormat("{0} returns in the return list.", list.Count);

            return list;
        }

        /// <summary>
        /// Builds one ImportReturn for the given ID, or returns null in these cases: nothing is
        /// loaded, the ID is unknown, the XML cannot be produced or parsed, the return lacks
        /// TAXRETURN, FINFOWKS or TAXTYPE, the tax type is unsupported, or the ImportReturn
        /// constructor throws. Those caught failures are logged rather than rethrown.
        /// </summary>
        public ImportReturn GetReturn(string returnID)
        {
            Log.DebugFormat("ProSeriesImporter.GetReturn: {0}", returnID);
            if (!Initialized)
            {
                return null;
            }
            PSTaxClient C = null;
            ImportReturn R = null;
            if (debugProSeries)
            {
                Log.Debug("ProSeriesImporter.GetReturn searching for return");
            }
            // Linear search. When several clients share an ID, the first one in Clients is used.
            foreach (PSTaxClient Client in Clients)
            {
                if (Client.ID == returnID)
                {
                    C = Client;
                    break;
                }
            }
            if (C == null)
            {
                if (debugProSeries)
                {
                    Log.DebugFormat("ProSeriesImporter.GetReturn could not locate return ID={0}.  Returning null.", returnID);
                }
                return null;
            }
            else
            {
                if (debugProSeries)
                {
                    Log.DebugFormat("ProSeriesImporter.GetReturn found client: ID={0} LName={1} TPName={2} SPName={3}", C.ID, C.LastName, C.TPFirstName, C.SPFirstName);
                }
            }

            // C.ID equals returnID at this point. theReturnID is the copy placed in the TSJTOTIN
            // map and passed to ImportReturn as its second ID.
            string theReturnID = C.ID;
            string theReturnXML;

            if (debugProSeries)
            {
                Log.Debug("ProSeriesImporter.GetReturn extracting XML data");
            }
            try
            {
                // Any exception from ToXML is logged with the return ID and turns into a null
                // result.
                theReturnXML = C.ToXML();
            }
            catch (Exception e)
            {
                Log.ErrorFormat("{0} thrown reading XML Data from return {1}: {2}", e.GetType().Name, theReturnID, e);
                return null;
            }

            if (debugProSeries)
            {
                Log.Debug("ProSeriesImporter.GetReturn loading XMLDocument");
            }
            XmlDocument Doc = new XmlDocument();
            try
            {
                // Malformed XML makes LoadXml throw. The exception is logged and null is returned
                // before any preprocessing.
                Doc.LoadXml(theReturnXML);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("{0} thrown loading XML data for {1}: {2}", e.GetType().Name, theReturnID, e);
                return null;
            }

            if (debugProSeries)
            {
                // In debug mode the XML is saved as loaded, before any preprocessing changes it.
                // The transformed copies are saved near the end of this method.
                Util.SaveReturn("ProSeriesReturns", Doc, returnID);
            }

            // Pre-Process
            var staticMaps = new Dictionary<string, Dictionary<string, string>>();
            // Only the dictionary references are copied, so each return's map collection points at
            // the same static inner dictionaries. The per-return TSJTOTIN map is added to this
            // copy and not to _StaticMaps, so other returns do not see it.
            foreach (string formName in _StaticMaps.Keys)
            {
                Log.DebugFormat("Adding static map: '{0}'", formName);
                staticMaps.Add(formName, _StaticMaps[formName]);
            }

            XmlElement theForm = null;
            string spouseSSN = string.Empty;
            XmlNode theField = null;
            XmlElement theGenInst;

            #region PEI custom fields
            //  Go through returns and make needed changes to the import data

            // Add TSJ to the income statement
            spouseSSN = string.Empty;
            // The spouse SSN is read straight from FINFOWKS, before any preprocessing and before
            // TAXTYPE is checked. A missing SSSN field or DATA attribute leaves it empty, and the
            // S entry of TSJTOTIN is then empty too.
            theField = Doc.SelectSingleNode(string.Format("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='SSSN' ]", FINFOWKS));
            if (theField != null && theField.Attributes["DATA"] != null)
            {
                spouseSSN = theField.Attributes["DATA"].Value;
            }

            // Example: for a return with ID A and spouse SSN B, this map sends T to A, S to B and
            // J to A. In the static TSJ map, by contrast, J maps to empty.
            staticMaps.Add("TSJTOTIN", new Dictionary<string, string>()
                       { {"T", theReturnID },
                         {"S",       spouseSSN },
                         {"J",       theReturnID }
                       });
            #endregion

            // Process Return Data

            theGenInst = Doc.GetTaxReturn();
            // Checked before TAXTYPE is read, because the attribute lives on this element.
            if (theGenInst == null)
            {
                Log.ErrorFormat("The return with ID {0} has invalid data: no TAXRETURN node.", returnID);
                return null;
            }
            // ReturnType is assigned in this switch before any PreProcess method runs, because
            // many of them and Compute branch on it.
            if (theGenInst.HasAttribute("TAXTYPE"))
            {
                // theForm is used only for the PEI_CORPTYPE writes below.
                // PreProcessMoveFINFOWKSToBeginning later swaps this node for a clone. The clone
                // keeps these fields, but theForm is left pointing at the detached original.
                theForm = Doc.GetForm(FINFOWKS);        // where we store return type
                if (theForm == null)
                {
                    Log.ErrorFormat("The return with ID {0} has invalid data: no FINFOWKS node.", returnID);
                    return null;
                }
                switch (theGenInst.GetAttribute("TAXTYPE"))
                {
                    case "1040":
                        ReturnType = ReturnTypes._1040;
                        break;
                    case "1120":
                        ReturnType = ReturnTypes._1120;
                        theForm.SetFieldData(PEIPrefix + "CORPTYPE", "3");                  // Normal Corporation
                        break;
                    case "1120S":
                        ReturnType = ReturnTypes._1120S;
                        theForm.SetFieldData(PEIPrefix + "CORPTYPE", "2");                  // S-Corp
                        break;
                    case "1065":
                        ReturnType = ReturnTypes._1065;
                        theForm.SetFieldData(PEIPrefix + "CORPTYPE", "1");                  // Partnership
                        break;
                    // Any other TAXTYPE, including an empty one, returns null without assigning
                    // ReturnType, so the field keeps the previous return's type.
                    default:
                        Log.InfoFormat("Skipping the return with ID {0} because it is not a 1040, 1120, 1120S or 1065 return.", returnID);
                        return null;
                }
            }
            else
            {
                Log.ErrorFormat("The return with ID {0} has invalid data: no TAXTYPE attribute.", returnID);
                return null;
            }

            // Remove "???" from fields
            PreProcessRemoveQuestionMarks(Doc);

            // Move FINWKS to the first so that it is read first
            PreProcessMoveFINFOWKSToBeginning(Doc);

            // Removes leading and trailing blanks from form names
            PreProcessTrimReturnNameSpaces(Doc);
            // The three shared steps just above come first, in a fixed order. Clearing ??? lets
            // later emptiness tests see blanks, and trimming form names lets the exact-name XPath
            // tests below match names that carried padding. In the 1040 branch, PreProcessAssets
            // runs before PreProcessSchC, PreProcessSchE and PreProcessK1_1065. Its _DNC renames
            // therefore keep excluded Schedule C, Schedule E and final partnership K-1 forms out
            // of those later steps.
            if (ReturnType == ReturnTypes._1040)
            {
                PreProcessAssets(Doc);
                PreProcessAddress(Doc);
                PreProcessSpouseLastName(Doc);
                PreProcessDependents(Doc);
                PreProcessSchB(Doc);
                PreProcessSchC(Doc);
                PreProcessSchE(Doc);
                // The 1099-INT and 1099-DIV steps append new forms at the end of TAXRETURN, so
                // these forms follow all source forms in document order.
                PreProcess1099INT(Doc);
                PreProcess1099DIV(Doc);
                PreProcessW2s(Doc);
                PreProcessW2Gs(Doc);
                PreProcess1099Rs(Doc);
                PreProcess6252Explanations(Doc);
                PreProcessK1_1041(Doc);
                PreProcessK1_1065(Doc);
                PreProcessK1_1120S(Doc);
            }
            else
            {
                // PreProcessInfoWks and PreProcess8879 write PIN fields under names built from
                // ReturnType. In this branch ReturnType is always 1120, 1120S or 1065.
                PreProcessInfoWks(Doc);
                PreProcess8879(Doc);
                PreProcessNOL(Doc);
                PreProcess1120S(Doc);
                PreProcess1120S_Stmts(Doc);
                PreProcess1065(Doc);
                PreProcess1065_Stmts(Doc);
                PreProcessAssets(Doc);                          // Mark asset data so it goes to the assets statement instead of depreciation when indicated in the return
                PreProcessOtherAssetsAndLiabilities(Doc);       // Copies data from Other Asset and Liability statements in the source return to the appropriate statements in the dest return
                // PreProcessM3 names its output forms from ReturnType, so the names differ per
                // business type.
                PreProcessM3(Doc);
                // Each K1 step looks only for its own source form: K1INFO for the 1120S step and
                // SCHK1WKS for the 1065 step. Both run on every business return, and each writes
                // PEI_{type}_K1 forms only when its source form exists.
                PreProcessBusinessK1INFO1120S(Doc);
                PreProcessBusinessK1INFO1065(Doc);

                var domesticForeignFormsAndFields = new List<string> { "COUNTRY", "ADDR", "CITY", "ST", "ZIP", "FSTATE", "FZIP" };
                // The first list entry, COUNTRY, decides foreign or domestic, as
                // PreProcessDomesticForeignAddress requires. The target name PEI_F8825WKS belongs
                // to the copies that PreProcessAssets makes through PreProcess8825Record, so this
                // call has to stay after PreProcessAssets.
                PreProcessDomesticForeignAddress(Doc, PEIPrefix + F8825, domesticForeignFormsAndFields);
            }

            if (debugProSeries)
            {
                Util.SaveReturn("ProSeriesReturns", Doc, returnID, "transformed");
                Util.SaveReturn("ProSeriesReturns", Util.SortTaxReturnXml(Doc), returnID, "transformed-sorted");
            }

            // Only 1040 maps to the individual product type. 1120, 1120S and 1065 all map to
            // business.
            var pt = (ReturnType == ReturnTypes._1040 ? ProductTypes.Individual : ProductTypes.Business);
            try
            {
                // ImportReturn receives this importer, the document as rewritten above and the
                // per-return maps. If the constructor throws, R stays null and null is returned.
                R = new ImportReturn(this, returnID, theReturnID, Doc, staticMaps, pt);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("{0} thrown creating import return object for {1}: {2}", e.GetType().Name, theReturnID, e);
            }           

            return R;
        }

        #region PreProcess

        /// <summary>
        /// Clears only fields whose DATA is exactly ???. Values with other text or spacing are left
        /// alone. The original text is kept in OLDDATA so it can still be seen after the clear.
        /// </summary>
        private void PreProcessRemoveQuestionMarks(XmlDocument Doc)
        {
            foreach (XmlElement field in Doc.SelectNodes("/TAXRETURN/TAXFORM/FIELD"))
            {
                if (field != null && field.HasAttribute("DATA") && field.GetAttribute("DATA") == "???")
                {
                    field.SetAttribute("DATA", string.Empty);
                    field.SetAttribute("OLDDATA", "???");
                }
            }
        }

        private void PreProcessMoveFINFOWKSToBeginning(XmlDocument Doc)
        {
            // FINFOWKS is required for many parts of the importer (tax return type, ids, addresses, etc.).
            // This change will physically move it to the beginning of the XML data.
            var theOldNode = Doc.SelectSingleNode(string.Format("TAXRETURN/TAXFORM [ @NAME='{0}']", FINFOWKS));
            // The node is cloned, the original removed and the clone prepended, so the element
            // left in the document is a new object. References taken to the old element earlier,
            // such as theForm in GetReturn, no longer belong to the tree. Clone copies the child
            // FIELD nodes, so fields written before the move, such as PEI_CORPTYPE, travel with
            // it.
            var theNewNode = theOldNode.Clone();
            var theParent = theOldNode.ParentNode;
            theParent.RemoveChild(theOldNode);
            theParent.PrependChild(theNewNode);
        }

        private void PreProcessTrimReturnNameSpaces(XmlDocument Doc)
        {
            foreach (XmlElement form in Doc.SelectNodes("/TAXRETURN/TAXFORM"))
            {
                if (form.HasAttribute("NAME"))
                {
                    form.SetAttribute("NAME", form.GetAttribute("NAME").Trim());
                }
            }
        }

        private void PreProcessAddress(XmlDocument Doc)
        {
            XmlElement ST = Doc.SelectSingleNode("TAXRETURN/TAXFORM [ @NAME='FINFOWKS'] / FIELD [ @NAME='ST' ]") as XmlElement;
            // The return counts as domestic only when FINFOWKS has a non-blank ST value. A missing
            // field, missing DATA or whitespace all mean foreign. Example: a blank ST turns USADDR
            // into PEI_FOREIGN_USADDR and NL2 on FEFINFOW into PEI_FOREIGN_NL2. Any text in ST
            // leaves both fields as they are.
            bool domesticAddress = (ST != null && ST.HasAttribute("DATA") && !string.IsNullOrEmpty(ST.GetAttribute("DATA").Trim()));
            if (!domesticAddress)
            {
                // Rename it with" FOREIGN_" prefix
                RenameField(Doc, FINFOWKS, "FOREIGN_", new string[] { "USADDR", "USCITY", "USAPT" });
                RenameField(Doc, "FEFINFOW", "FOREIGN_", new string[] { "NL2" });
            }
       }
        private void PreProcess8879(XmlDocument Doc)
        {
            // Runs only for business returns. EFINPIN is copied for 1120 and 1120S only; a 1065
            // has no case in that switch and takes its PIN from PIN2 below instead. The source
            // fields are left in place.
            XmlElement f8879 = Doc.GetForm("F8879");
            
            if (f8879 != null) 
            {
                // an unentered field and a zero field = same thing
                if (f8879.HasFieldAndDataIsNOTEmpty("EFINPIN"))
                    switch (ReturnType)
                    {
                        case ReturnTypes._1120:
                            f8879.SetFieldData(PEIPrefix + "1120_EFINPIN", f8879.GetFieldData("EFINPIN"));
                            break;
                        case ReturnTypes._1120S:
                            f8879.SetFieldData(PEIPrefix + "1120S_EFINPIN", f8879.GetFieldData("EFINPIN"));
                            break;
                    }

                // Only the partnership return takes the PIN2 from the F8879
                if ((f8879.HasFieldAndDataIsNOTEmpty("PIN2") && ReturnType == ReturnTypes._1065))
                    f8879.SetFieldData(PEIPrefix + "1065_EFINPIN", f8879.GetFieldData("PIN2"));


            }
        }

        private void PreProcessInfoWks(XmlDocument Doc)
        {
            // Does nothing without FINFOWKS. Every value here is written as a new PEI_ field on
            // FINFOWKS and the source fields stay. The one exception is a short-period end on the
            // last day of the year, which renames SHORTEND and SHORTBEG.
            XmlElement infoWks = Doc.GetForm(FINFOWKS);
            if (infoWks != null)
            {
                // We need to figure out the dates for business returns from the FYENDMO
                String FYENDMO = infoWks.GetFieldData("FYENDMO");
                if (FYENDMO.NotEmptyOrWhitespace())
                {
                    int FYMON;
                    // A non-integer FYENDMO, such as 6.0, fails TryParse, and no fiscal dates are
                    // written.
                    if (int.TryParse(FYENDMO, out FYMON))
                    {
                        // The fiscal year starts the month after FYENDMO, wrapped with % 12. For
                        // example, FYENDMO 6 gives a start of 20230701 and an end of 20240630, and
                        // FYENDMO 12 gives 20230101 to 20231231. A value outside 1 to 12 that
                        // still parses (such as 13 or 0) yields months 2 or 1. A negative value
                        // gives a month below 1, and the DateTime constructor throws on it.
                        DateTime date1 = new DateTime(Util.ITAX_YEAR, FYMON % 12 + 1, 1);
                        DateTime date2 = date1.AddYears(1);
                        // The end date is one day before the same month a year later, so leap
                        // years and month lengths are handled by DateTime itself.
                        DateTime date3 = date2.AddDays(-1);
                        // Both dates are written as eight-digit yyyyMMdd text.
                        infoWks.SetFieldData(PEIPrefix + "FiscalStart", date1.ToString("yyyyMMdd"));
                        infoWks.SetFieldData(PEIPrefix + "FiscalEnd", date3.ToString("yyyyMMdd"));
                    }
                }

                // If the ending date is 12/31, then we want import to not try to "fiscalize" it.
                string SHORTEND = infoWks.GetFieldData("SHORTEND");
                if (SHORTEND.NotEmptyOrWhitespace())
                {
                    DateTime date;
                    // DateTime.TryParse follows the current culture, so the accepted SHORTEND
                    // formats depend on the machine settings. An unparsable value leaves both
                    // short-period fields as they are.
                    if (DateTime.TryParse(SHORTEND, out date))
                    {
                        if (date.Month == 12 
                            && date.Day == 31)
                        {
                            // The short-period fields are renamed instead of deleted, so the data
                            // is kept but no longer matches the names the import reads.
                            infoWks.RenameField("SHORTEND","SHORTEND_DNC");
                            infoWks.RenameField("SHORTBEG", "SHORTBEG_DNC");
                        }
                    }
                }

                // PTIN goes into PIN
                if (infoWks.HasFieldAndDataIsNOTEmpty("PTPIN"))
                {
                    // This method runs only for business returns, so exactly one case applies. The
                    // PTPIN value is copied under a type-specific name, and the PIN code starts at
                    // 1.
                    switch (ReturnType)
                    {
                        case ReturnTypes._1120:
                            infoWks.SetFieldData(PEIPrefix + "1120_PTPIN", infoWks.GetFieldData("PTPIN"));
                            infoWks.SetFieldData(PEIPrefix + "1120_PINCODE", "1");
                            break;
                        case ReturnTypes._1120S:
                            infoWks.SetFieldData(PEIPrefix + "1120S_PTPIN", infoWks.GetFieldData("PTPIN"));
                            infoWks.SetFieldData(PEIPrefix + "1120S_PINCODE", "1");
                            break;
                        case ReturnTypes._1065:
                            infoWks.SetFieldData(PEIPrefix + "1065_PTPIN", infoWks.GetFieldData("PTPIN"));
                            infoWks.SetFieldData(PEIPrefix + "1065_PINCODE", "1");
                            break;
                    }
                }
                // AI2 is checked whether or not PTPIN had data, and it runs after the block above,
                // so code 2 replaces code 1. Example: an 1120S with PTPIN filled and AI2 = 1 ends
                // with PEI_1120S_PINCODE = 2. With AI2 = 1 and no PTPIN, the code is 2 and no
                // PTPIN is copied.
                if (infoWks.GetFieldData("AI2") == "1")              // PTIN previously filed
                {
                    switch (ReturnType)
                    {
                        case ReturnTypes._1120:
                            infoWks.SetFieldData(PEIPrefix + "1120_PINCODE", "2");
                            break;
                        case ReturnTypes._1120S:
                            infoWks.SetFieldData(PEIPrefix + "1120S_PINCODE", "2");
                            break;
                        case ReturnTypes._1065:
                            infoWks.SetFieldData(PEIPrefix + "1065_PINCODE", "2");
                            break;
                    }
                }

                #region Try to fix addressing issues
                string theCountry = infoWks.GetFieldData("COUNTRY");
                // Any non-blank COUNTRY makes the mailing address foreign. A foreign mailing
                // address takes its state and zip from PROVINCE and POSTCODE instead of ST and
                // ZIP. The country itself is not written to any PEI_ mailing field.
                bool domesticAddress = theCountry.IsEmptyOrWhitespace();
                // PHYSADDN = 1 makes the delivery address a copy of the mailing address. Any other
                // value makes the code read the separate PHYS fields further down.
                bool supressDeliveryAddress = infoWks.GetFieldData("PHYSADDN") == "1";
                string theAddress = infoWks.GetFieldData("ADDR");
                string theCity = infoWks.GetFieldData("CITY");
                string theState = infoWks.GetFieldData("ST");
                string theZip = infoWks.GetFieldData("ZIP");
                string theForeignState = infoWks.GetFieldData("PROVINCE");
                string theForeignZip = infoWks.GetFieldData("POSTCODE"); 
                if (domesticAddress)
                {
                    infoWks.SetFieldData(PEIPrefix + "ADDR", theAddress);
                    infoWks.SetFieldData(PEIPrefix + "CITY", theCity);
                    infoWks.SetFieldData(PEIPrefix + "ST", theState);
                    infoWks.SetFieldData(PEIPrefix + "ZIP", theZip);
                }
                else
                {
                    infoWks.SetFieldData(PEIPrefix + "FOREIGN_ADDR", theAddress);
                    infoWks.SetFieldData(PEIPrefix + "FOREIGN_CITY", theCity);
                    infoWks.SetFieldData(PEIPrefix + "FOREIGN_PROVINCE", theForeignState);
                    infoWks.SetFieldData(PEIPrefix + "FOREIGN_ZIP", theForeignZip);
                }

                // Names for the domestic and foreign delivery fields. In every path below, exactly
                // one of the two indicator fields is set to X.
                string theDeliveryAddressKnown = PEIPrefix + "PHYS_DOMESTIC_INDICATOR";
                string theDeliveryAddress = PEIPrefix + "PHYS_ADDR";
                string theDeliveryCity = PEIPrefix + "PHYS_CITY";
                string theDeliveryState = PEIPrefix + "PHYS_ST";
                string theDeliveryZip = PEIPrefix + "PHYS_ZIP";
                string theForeignDeliveryAddressKnown = PEIPrefix + "PHYS_FOREIGN_INDICATOR";
                string theForeignDeliveryAddress = PEIPrefix + "PHYS_FOREIGN_ADDR";
                string theForeignDeliveryCity = PEIPrefix + "PHYS_FOREIGN_CITY";
                string theForeignDeliveryState = PEIPrefix + "PHYS_FOREIGN_PROVINCE";
                string theForeignDeliveryZip = PEIPrefix + "PHYS_FOREIGN_ZIP";
                string theForeignDeliveryCountry = PEIPrefix + "PHYS_FOREIGN_COUNTRY";
                if (supressDeliveryAddress)
                {
                    //If supressdelivery is true, then the mailing address is same in both (thus no data in the delivery field
                    infoWks.SetFieldData(PEIPrefix + "PHYS_ADDR_SAME", "X");
                    // When the delivery address is the mailing address, domestic or foreign
                    // follows the mailing COUNTRY test. The country is written only to the foreign
                    // delivery country field.
                    if (domesticAddress)
                    {
                        infoWks.SetFieldData(theDeliveryAddressKnown, "X");
                        infoWks.SetFieldData(theDeliveryAddress, theAddress);
                        infoWks.SetFieldData(theDeliveryCity, theCity);
                        infoWks.SetFieldData(theDeliveryState, theState);
                        infoWks.SetFieldData(theDeliveryZip, theZip);
                    }
                    else
                    {
                        infoWks.SetFieldData(theForeignDeliveryAddressKnown, "X");
                        infoWks.SetFieldData(theForeignDeliveryAddress, theAddress);
                        infoWks.SetFieldData(theForeignDeliveryCity, theCity);
                        infoWks.SetFieldData(theForeignDeliveryState, theForeignState);
                        infoWks.SetFieldData(theForeignDeliveryZip, theForeignZip);
                        infoWks.SetFieldData(theForeignDeliveryCountry, theCountry);
                    }
                }
                else
                {
                    // Delivery address country is in PHYSFC; empty means a US address

                    string theDeliveryFC = infoWks.GetFieldData("PHYSFC");
                    // When delivery is separate, the choice rests on PHYSFC alone, so a foreign
                    // mailing address can go with a domestic delivery address, and the reverse.
                    // Domestic delivery reads PHYSST and PHYSZIP; foreign delivery reads PHYSPROV
                    // and PHYSCODE.
                    if (theDeliveryFC.IsEmptyOrWhitespace())
                    {
                        // Domestic Delivery Address
                        infoWks.SetFieldData(theDeliveryAddressKnown, "X");
                        infoWks.SetFieldData(theDeliveryAddress, infoWks.GetFieldData("PHYSADDR"));
                        infoWks.SetFieldData(theDeliveryCity, infoWks.GetFieldData("PHYSCITY"));
                        infoWks.SetFieldData(theDeliveryState, infoWks.GetFieldData("PHYSST"));
                        infoWks.SetFieldData(theDeliveryZip, infoWks.GetFieldData("PHYSZIP"));
                    }
                    else
                    {
                        // Foreign Delivery Address
                        infoWks.SetFieldData(theForeignDeliveryAddressKnown, "X");
                        infoWks.SetFieldData(theForeignDeliveryAddress, infoWks.GetFieldData("PHYSADDR"));
                        infoWks.SetFieldData(theForeignDeliveryCity, infoWks.GetFieldData("PHYSCITY"));
                        infoWks.SetFieldData(theForeignDeliveryState, infoWks.GetFieldData("PHYSPROV"));
                        infoWks.SetFieldData(theForeignDeliveryZip, infoWks.GetFieldData("PHYSCODE"));
                        infoWks.SetFieldData(theForeignDeliveryCountry, theDeliveryFC);
                    }

                }
                #endregion
            }
        }

        private void PreProcessNOL(XmlDocument Doc)
        {
            // Twenty lookback rows are handled, numbered 1 to 20 to match the NEWA_n and NEWB_n
            // field suffixes.
            int NOL_COUNT = 20;
            int[] NOLYear = new int[NOL_COUNT + 1];

            // Allowable NOL lookback in years....
            for (int NDX = 1; NDX < (NOL_COUNT + 1); NDX++)
            {
                // NOLYear[0] is never filled or read. Index n holds the year n years before the tax year,
                // so NDX 1 is 2022 and NDX 20 is 2003.
                NOLYear[NDX] = Util.ITAX_YEAR - NDX;
            }

            XmlElement theForm = Doc.GetForm("FNOLWKS");
            if (theForm != null)
            {
                // Rows are walked from the oldest year down to the newest. Only rows whose NEWA_
                // amount parses to a non-zero integer are copied. Blank, zero or non-numeric
                // amounts are skipped, and so are their NEWB_ values.
                for (int NDX = NOL_COUNT; NDX > 0; NDX--)
                {
                    string NA = theForm.GetFieldData("NEWA_" + NDX);
                    int intNA;
                    // Example: NEWA_3 = 5000 and NEWB_3 = 1200 give PEI_NOLPriorEndDate3 =
                    // ITAX_YEAR minus 3, PEI_NOL3 = 5000 and PEI_NOLPriorUsed3 = 1200.
                    // int.TryParse uses the default integer style, so text with a thousands
                    // separator or a decimal point, such as 5,000, is passed over like a blank.
                    if (NA.NotEmptyOrWhitespace() && int.TryParse(NA,out intNA) && intNA != 0)
                    {
                        // The prior end date is written as a year number only, taken from NOLYear
                        // for the same row.
                        theForm.SetFieldData(PEIPrefix + "NOLPriorEndDate" + NDX, NOLYear[NDX]); 
                        theForm.SetFieldData(PEIPrefix + "NOL" + NDX, NA);
                        theForm.SetFieldData(PEIPrefix + "NOLPriorUsed" + NDX, theForm.GetFieldData("NEWB_" + NDX));
                    }
                }
            }
        }

        private void PreProcess1120S(XmlDocument Doc)
        {
            // Scans rows 1 to 100 of F1120S3 for code V with a description. The first four matches
            // become PEI_SchK_Ln17d_Oth_Info_1 to _4 on the same form, in row order. The
            // comparison is exact, so a lowercase v, or a V without a description, is passed over.
            XmlElement theForm = Doc.GetForm("F1120S3");
            if (theForm != null)
            {
                // Qualified Business Income
                Int16 qbiLines = 1;
                for (Int16 rowNum = 1; rowNum < 101; rowNum++)
                {
                    string theData = theForm.GetFieldData("C17D_" + rowNum);
                    string theDescr = theForm.GetFieldData("L17DDES_" + rowNum);

                    if (theData == "V" && theDescr.NotEmptyOrWhitespace())
                    {
                        // Capture the data
                        theForm.SetFieldData(PEIPrefix + "SchK_Ln17d_Oth_Info_" + qbiLines.ToString(), theDescr);

                        // Break conditions
                        qbiLines += 1;

                        
                        // qbiLines counts only matching rows. The loop stops as soon as four have
                        // been found, or runs through row 100 when there are fewer.
                        if (qbiLines > 4)
                             break;                        //    We have all the data we need
                    }
                }
            }           
        }

        private void PreProcess1120S_Stmts(XmlDocument Doc)
        {
            foreach (XmlElement stm in Doc.GetForms("F1120S3.ITEMD"))
            {
                switch (stm.GetFieldData("TTL"))
                {
                    case "Form 1120S p3-5/Sch K, Line 3b":
                        PreProcessMainFormRentalActivityOtherExpenses(Doc, stm);
                        break;
                    case "Form 1120S p3-5/Sch K, Line 8c":
                        CopyForm(stm, "1120S_SCHK_LN_8C");
                        break;
                }
            }
        }

        private void CopyForm(XmlElement form, String newName)
        {
            // Clone copies the form together with its fields. The clone records the old name in
            // OLDNAME and is added at the end of the same parent, so the original stays where it
            // was under its own name. Attributes set on the source before the call, such as
            // PEI_ActivityID, are carried into the copy.
            XmlElement copiedForm = (XmlElement)form.Clone();
            copiedForm.SetAttribute("OLDNAME", copiedForm.GetAttribute("NAME"));
            copiedForm.SetAttribute("NAME", PEIPrefix + newName);
            form.ParentNode.AppendChild(copiedForm);
        }

        private void PreProcessMainFormRentalActivityOtherExpenses(XmlDocument Doc, XmlElement stm)
        {
            const string descTxt = "DESC_";
            foreach (XmlElement field in stm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", descTxt)))
            {
                if (field.HasAttribute("DATA"))
                {
                    string txt = field.GetAttribute("DATA");
                    if (!txt.IsEmptyOrWhitespace())
                    {
                        Doc.GetOrAddForm(FPEI_8825_OTHER_EXP).AppendRow(txt, "04");
                    }
                }
            }
        }

        private void PreProcess1065(XmlDocument Doc)
        {
            // Same scan as PreProcess1120S, here on F106534 with code Z in C20C_n and descriptions
            // in L20CDESC_n. It writes up to four PEI_SchK_Ln20c_Oth_Info_ fields.
            XmlElement theForm = Doc.GetForm("F106534");
            if (theForm != null)
            {
                // Qualified Business Income
                Int16 qbiLines = 1;
                for (Int16 rowNum = 1; rowNum < 101; rowNum++)
                {
                    string theData = theForm.GetFieldData("C20C_" + rowNum);
                    string theDescr = theForm.GetFieldData("L20CDESC_" + rowNum);

                    if (theData == "Z" && theDescr.NotEmptyOrWhitespace())
                    {
                        // Capture the data
                        theForm.SetFieldData(PEIPrefix + "SchK_Ln20c_Oth_Info_" + qbiLines.ToString(), theDescr);

                        // Break conditions
                        qbiLines += 1;
                     
                        if (qbiLines > 4)
                            break;                        //    We have all the data we need
                    }
                }
            }
        }

        private void PreProcess1065_Stmts(XmlDocument Doc)
        {
            foreach (XmlElement stm in Doc.GetForms("F106534.ITEMD"))
            {
                if (stm.GetFieldData("TTL") == "Form 1065 p4-5/Sch K, Line 3b")
                {
                    PreProcessMainFormRentalActivityOtherExpenses(Doc, stm);
                }
            }
        }

        private void PreProcess8825Record(XmlDocument Doc, Int32 iOccurrence, XmlElement rec, string othExpTxt)
        {
            // The activity ID is set before CopyForm, so both the source form and its PEI_F8825WKS
            // clone carry it. Example: the third rental activity gets 2 ACT 6 8825_003. Its
            // non-vehicle assets in PreProcessAssets then get the same text with _ASSET added.
            rec.SetAttribute("PEI_ActivityID", "2 ACT 6 8825_" + iOccurrence.ToString("000"));
            // The copy is always named PEI_F8825WKS, including when rec is an F4835 form on a
            // business return. Its OLDNAME keeps the source name.
            CopyForm(rec, F8825);

            // othExpTxt is the prefix of the other-expense description fields, which depends on
            // the source form: T15A_ for F8825WKS and L30T_ for F4835.
            foreach (XmlElement field in rec.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", othExpTxt)))
            {
                if (field.HasAttribute("DATA"))
                {
                    string txt = field.GetAttribute("DATA");
                    if (!txt.IsEmptyOrWhitespace())
                    {
                        Doc.GetOrAddForm(FPEI_8825_OTHER_EXP).AppendRow(new string[] { txt, iOccurrence.ToString() }, "29");
                    }
                }
            }
        }

        private void PreProcessOtherAssetsAndLiabilities(XmlDocument Doc)
        {
            // Fifteen rules over six source forms, feeding two destinations. Rows are appended
            // rule by rule in list order, so PEI_SCH_L_OTHER_ASSETS receives all FOTHASS code 1
            // rows, then its code 2 and code 3 rows, then the STLASET rows and finally the
            // STOTHASS rows.
            var srcDestPairs = new List<OtherAssetsAndLiabsSource>() 
            {
                  new OtherAssetsAndLiabsSource { SourceForm = "FOTHASS",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "OCAI_", 
                                                  EOY_AmtName = "EOTY_", 
                                                  Code = "1" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "FOTHASS",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "OII_", 
                                                  EOY_AmtName = "OEND_", 
                                                  Code = "2" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "FOTHASS",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "OAI_", 
                                                  EOY_AmtName = "OED_", 
                                                  Code = "3" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "FOTHLIAB",  
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_LIABS", 
                                                  
                                                  DescName = "CURR_", 
                                                  EOY_AmtName = "CEND_", 
                                                  Code = "1" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "FOTHLIAB",  
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_LIABS", 
                                                  
                                                  DescName = "LIAB_", 
                                                  EOY_AmtName = "LEND_", 
                                                  Code = "2" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STLASET",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "OCAI_", 
                                                  EOY_AmtName = "EOTY_", 
                                                  Code = "1" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STLASET",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "OII_", 
                                                  EOY_AmtName = "OEND_", 
                                                  Code = "2" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STLASET",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "OAI_", 
                                                  EOY_AmtName = "OED_", 
                                                  Code = "3" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STLLIAB",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_LIABS", 
                                                  
                                                  DescName = "CURR_", 
                                                  EOY_AmtName = "CEND_", 
                                                  Code = "1" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STLLIAB",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_LIABS", 
                                                  
                                                  DescName = "LIAB_", 
                                                  EOY_AmtName = "LEND_", 
                                                  Code = "2" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STOTHASS",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "L6_", 
                                                  EOY_AmtName = "L6E_", 
                                                  Code = "1" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STOTHASS",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "L8_", 
                                                  EOY_AmtName = "L8E_", 
                                                  Code = "2" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STOTHASS",   
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_ASSETS", 
                                                  
                                                  DescName = "L13_", 
                                                  EOY_AmtName = "L13E_", 
                                                  Code = "3" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STOTHLIA",  
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_LIABS", 
                                                  
                                                  DescName = "L17_", 
                                                  EOY_AmtName = "L17E_", 
                                                  Code = "1" 
                                                },
                  new OtherAssetsAndLiabsSource { SourceForm = "STOTHLIA",  
                                                  DestForm = PEIPrefix + "SCH_L_OTHER_LIABS", 
                                                  
                                                  DescName = "L20_", 
                                                  EOY_AmtName = "L20E_", 
                                                  Code = "2" 
                                                }
            };

            // AppendToOtherAssetsLiabsStatement skips a missing source form, so each rule has an
            // effect only when its form exists in this return.
            foreach (var rowPair in srcDestPairs)
            {
                AppendToOtherAssetsLiabsStatement(Doc, rowPair.SourceForm, rowPair.DestForm, rowPair.DescName, rowPair.EOY_AmtName, rowPair.Code);
            }

            //Owners equity
            //======================
            var OwnersEquitySources = new List<OwnersEquitySource>();

            OwnersEquitySources.Add(new OwnersEquitySource { DataNames = new string[] { "EQUITY_", "EEND_" },
                                                             SourceFormName = "FOTHLIAB",
                                                             MainFormName = "F112034",
                                                             EquityAmountName = "L26D" });
            OwnersEquitySources.Add(new OwnersEquitySource { DataNames = new string[] { "DESCASE_", "ENDASE_" },
                                                             SourceFormName = "STLLIAB",
                                                             MainFormName = "F1120S3",
                                                             EquityAmountName = "EL25N" });
            foreach (OwnersEquitySource oes in OwnersEquitySources)
            {
                // atLeastOneListed becomes true at the first field, under any listed prefix, whose
                // value is neither blank nor the exact text 0. A missing source form leaves it
                // false, and the main form amount is then still copied. Example: FOTHLIAB with
                // EQUITY_1 = 0 and EEND_1 blank counts as empty, so L26D of F112034 goes to
                // PEI_OwnersEquityAmount. A value of 0.00 would count as listed.
                bool atLeastOneListed = false;
                XmlElement theForm = Doc.GetForm(oes.SourceFormName);
                if (theForm != null)
                {
                    foreach (string dataName in oes.DataNames)
                    {
                        foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", dataName)))
                        {
                            if (field.HasAttribute("DATA"))
                            {
                                string txt = field.GetAttribute("DATA");
                                if (!txt.IsEmptyOrWhitespace() && (txt != "0"))
                                {
                                    atLeastOneListed = true;
                                    break;
                                }
                            }
                        }
                        if (atLeastOneListed)
                            break;
                    }
                }
                if (!atLeastOneListed)
                {
                    // The fallback writes onto the main form itself. Nothing is written when that
                    // form is absent, as it is on returns that do not have it.
                    XmlElement theMain = Doc.GetForm(oes.MainFormName);
                    if (theMain != null)
                    {
                        theMain.SetFieldData(PEIPrefix + "OwnersEquityAmount", theMain.GetFieldData(oes.EquityAmountName));
                    }
                }
            }
        }

        /// <summary>
        /// Pairs each description field with its amount through the text after the prefix. Example:
        /// with DescName OCAI_ and EOY_Amt_name EOTY_, a field OCAI_3 holding text yields a row of
        /// that text and the value of EOTY_3, tagged with the code. A blank description skips the
        /// row even if the amount has data. A description without an amount still adds a row.
        /// </summary>
        private void AppendToOtherAssetsLiabsStatement(XmlDocument Doc, String sourceFormName, String destFormName, String descName, String EOY_Amt_name, String code)
        {
            XmlElement sourceForm = Doc.GetForm(sourceFormName);
            if (sourceForm != null)
            {
                foreach (XmlElement descNode in sourceForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", descName)))
                {
                    if (descNode.HasAttribute("DATA"))
                    {
                        string descText = descNode.GetAttribute("DATA");
                        if (!descText.IsEmptyOrWhitespace())
                        {
                            // The suffix is taken as text, not parsed, so it is reused exactly as
                            // written to build the amount field name.
                            String rowIndicator = descNode.GetAttribute("NAME").Substring(descName.Length);
                            String eoyAmt = sourceForm.GetFieldData(EOY_Amt_name + rowIndicator);
                            Doc.GetOrAddForm(destFormName).AppendRow(new string[]{descText, eoyAmt }, code);
                        }

                    }
                }
            }
        }

        private void PreProcessM3(XmlDocument Doc)
        {
            XmlElement theForm = Doc.GetForm("FSCHM3");
            if (theForm != null)
            {
                // The FSCHM3 work is done on a clone appended to TAXRETURN and renamed per return
                // type, for example PEI__1120_FSCHM3 on an 1120, because ReturnType.ToString gives
                // the enum name _1120. The original FSCHM3 stays as it was; only the clone
                // receives the extra rows.
                var theTaxReturn = Doc.SelectSingleNode("TAXRETURN");
                XmlElement cPEIForm = (XmlElement)theForm.Clone();
                theTaxReturn.AppendChild(cPEIForm);
                // From here on theForm is the clone, so both the prefix scans and the AppendRow
                // calls below work on the copy.
                theForm = cPEIForm;
                theForm.SetAttribute("NAME", PEIPrefix + ReturnType.ToString() + "_FSCHM3");

                string prefix = "NINCLNAM_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("NINCLEIN_" + rowIndicator);
                            // Name and EIN pairs for this prefix are appended to the clone without
                            // a code. The EIN is read through the same suffix as the name.
                            theForm.AppendRow(new string[] { txt, EINam });
                        }
                    }
                }

                prefix = "OTHLONAM_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("OTHLOEIN_" + rowIndicator);

                            // Only 1120 returns mark these rows with X. Other business returns
                            // pass an empty code.
                            string PAYOTH = ReturnType == ReturnTypes._1120 ? "X" : "";
                            theForm.AppendRow(new string[] { txt, EINam }, PAYOTH);
                        }
                    }
                }

               prefix = "OTHQSUB_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("QSUBEIN_" + rowIndicator);

                            // OTHQSUB_ rows are always marked X, whatever the return type.
                            theForm.AppendRow(new string[] { txt, EINam }, "X");
                        }
                    }
                }

                prefix = "USINCNAM_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("USINCEIN_" + rowIndicator);

                            Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_SCH_M3_PG1_PT1_LN_6").AppendRow(new string[] { txt, EINam });
                        }
                    }
                }

                prefix = "USLOSNAM_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("USLOSEIN_" + rowIndicator);

                            Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_SCH_M3_PG1_PT1_LN_6").AppendRow(new string[] { txt, EINam });
                        }
                    }
                }

                prefix = "FORINNAM_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("FORINEIN_" + rowIndicator);

                            Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_SCH_M3_PG1_PT1_LN_5").AppendRow(new string[] { txt, EINam });
                        }
                    }
                }

                prefix = "FORLONAM_";
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", prefix)))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            String rowIndicator = field.GetAttribute("NAME").Substring(prefix.Length);
                            String EINam = theForm.GetFieldData("FORLOEIN_" + rowIndicator);

                            Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_SCH_M3_PG1_PT1_LN_5").AppendRow(new string[] { txt, EINam });
                        }
                    }
                }
             }

            theForm = Doc.GetForm("FSCHM3DL");
            if (theForm != null)
            {
                // FSCHM3DL is renamed in place rather than cloned, unlike FSCHM3. After this line
                // no form keeps the name FSCHM3DL, and the rows below are added to the renamed
                // form.
                theForm.SetAttribute("NAME", PEIPrefix + ReturnType.ToString() + "_FSCHM3DL");

                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "ILUSPSHT_")))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            // ILUSPSHT_ rows carry no code, while the ILFPSHPT_ rows below carry
                            // X.
                            theForm.AppendRow(txt);
                        }
                    }
                }

                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "ILFPSHPT_")))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            theForm.AppendRow(txt, "X");
                        }
                    }
                }

                #region EquityMethodScheduleAndData
                string EquityMethod = PEIPrefix + ReturnType.ToString() + "_EQUITYMETH";

                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "ILUSCORT_")))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            Doc.GetOrAddForm(EquityMethod).AppendRow(txt, ReturnType == ReturnTypes._1065 ? "LINE 5" : null);
                        }
                    }
                }

                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "ILFRGNT_")))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            Doc.GetOrAddForm(EquityMethod).AppendRow(txt, ReturnType == ReturnTypes._1065 ? "LINE 1" : "X");
                        }
                    }
                }
                //---------------
                if (ReturnType == ReturnTypes._1065)
                {
                    // SUBFINT_ and FRGNDIST_ are read only on 1065 returns, so inside this block
                    // the ternaries always choose the LINE code.
                    foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "SUBFINT_")))
                    {
                        if (field.HasAttribute("DATA"))
                        {
                            string txt = field.GetAttribute("DATA");
                            if (!txt.IsEmptyOrWhitespace())
                            {
                                Doc.GetOrAddForm(EquityMethod).AppendRow(txt, ReturnType == ReturnTypes._1065 ? "LINE 3" : null);
                            }
                        }
                    }
                    foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "FRGNDIST_")))
                    {
                        if (field.HasAttribute("DATA"))
                        {
                            string txt = field.GetAttribute("DATA");
                            if (!txt.IsEmptyOrWhitespace())
                            {
                                Doc.GetOrAddForm(EquityMethod).AppendRow(txt, ReturnType == ReturnTypes._1065 ? "LINE 4" : null);
                            }
                        }
                    }
                } // end - partnership only

                //------------------
                foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", "MINRINTT_")))
                {
                    if (field.HasAttribute("DATA"))
                    {
                        string txt = field.GetAttribute("DATA");
                        if (!txt.IsEmptyOrWhitespace())
                        {
                            // MINRINTT_ rows pass X as the second entry of the value array rather
                            // than as the separate code argument, on every return type.
                            Doc.GetOrAddForm(EquityMethod).AppendRow(new string[] { txt, "X" });
                        }
                    }
                }
                #endregion

            }

            theForm = Doc.GetForm("FSCHM3P2");
            if (theForm != null)
            {
                // Renamed in place like FSCHM3DL. The FSCHM3.ITEMD and FSCHM3P2.ITEMD statements
                // below keep their own names, so they are still found after these renames.
                theForm.SetAttribute("NAME", PEIPrefix + ReturnType.ToString() + "_FSCHM3P2");
            }

            //---------- SCH M3: PG1_PT1_LN_10  -----------
            foreach (XmlElement stm in Doc.GetForms("FSCHM3.ITEMD"))
            {
                string ttl = stm.GetFieldData("TTL");
                // Only these four exact titles are collected, spelled as listed. Any other title,
                // or a different spelling or letter case, is ignored.
                if (ttl == "Schedule M-3/Interco divident adjust" ||
                    ttl == "Schedule M-3/Other statutary acct adj" ||
                    ttl == "Schedule M-3/Other adjustments" ||
                    ttl == "Schedule M-3/Line 10")
                {
                   const string descTxt = "DESC_";
                    foreach (XmlElement field in stm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", descTxt)))
                    {
                        if (field.HasAttribute("DATA"))
                        {
                            string txt = field.GetAttribute("DATA");
                            if (!txt.IsEmptyOrWhitespace())
                            {
                                Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_SCH_M3_PG1_PT1_LN_10").AppendRow(txt);
                            }
                        }
                    }
                }
            }

            //---------- SCH M3_PG3_PT3: R_AND_D  -----------
            foreach (XmlElement stm in Doc.GetForms("FSCHM3P2.ITEMD"))
            {
                string ttl = stm.GetFieldData("TTL");
                // Twelve title spellings, for columns a to d, all feed one
                // PEI_{type}_SCH_M3_PG3_PT3_R_AND_D form. Descriptions are appended in statement
                // order.
                switch (ttl)
                {
                    case "Sch M-3, p2-3/R & D costs col a":
                    case "Sch M-3, p2-3/R & D costs col b":
                    case "Sch M-3, p2-3/R & D costs col c":
                    case "Sch M-3, p2-3/R & D costs col d":
                    case "Sch M-3, p2-3/Research & dev, col a":
                    case "Sch M-3, p2-3/Research & dev, col b":
                    case "Sch M-3, p2-3/Research & dev, col c":
                    case "Sch M-3, p2-3/Research & dev, col d":
                    case "Sch M-3, p2-3/R & D costs, col a":
                    case "Sch M-3, p2-3/R & D costs, col b":
                    case "Sch M-3, p2-3/R & D costs, col c":
                    case "Sch M-3, p2-3/R & D costs, col d":
                        const string descTxt = "DESC_";
                        foreach (XmlElement field in stm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", descTxt)))
                        {
                            if (field.HasAttribute("DATA"))
                            {
                                string txt = field.GetAttribute("DATA");
                                if (!txt.IsEmptyOrWhitespace())
                                {
                                    Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_SCH_M3_PG3_PT3_R_AND_D").AppendRow(txt);
                                }
                            }
                        }
                        break;
                }
            }
        }

        private void PreProcessSpouseLastName(XmlDocument Doc)
        {
            // SLN on FINFOWKS is the first choice. Only when it is missing or empty does the
            // method look at FS; filing status 2 or 3 then makes it borrow the taxpayer's TLN. The
            // result is written as an SLN attribute on the FINFOWKS form, not as a field.
            string SPSLName = string.Empty;
            XmlElement data = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='SLN' ]", FINFOWKS)) as XmlElement;
            if (data != null && data.HasAttribute("DATA"))
            {
                SPSLName = data.GetAttribute("DATA");
            }

            // If the SLN isn't in the normal place, try the TLN in MFJ
            if (string.IsNullOrEmpty(SPSLName))
            {
                data = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='FS' ]", FINFOWKS)) as XmlElement;
                bool jointReturn = false;
                if (data != null && data.HasAttribute("DATA"))
                {
                    // Filing status values 2 and 3 count as joint. Any other value, or a missing
                    // FS, leaves the spouse last name empty.
                    jointReturn = (data.GetAttribute("DATA") == "2" || data.GetAttribute("DATA") == "3");
                }
                if (jointReturn)
                {
                    data = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='TLN' ]", FINFOWKS)) as XmlElement;
                    if (data != null && data.HasAttribute("DATA")) 
                    {
                        SPSLName = data.GetAttribute("DATA");
                    } 
                }
             }
            XmlElement theForm = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}']", FINFOWKS)) as XmlElement;
            // The attribute is set unconditionally, even to an empty string, so every 1040 return
            // leaves this step with an SLN attribute on FINFOWKS.
            theForm.SetAttribute("SLN", SPSLName);

        }

        private void PreProcessDependents(XmlDocument Doc)
        {
            // Fields read for each of up to 22 dependent slots, suffixed on FINFOWKS with the slot
            // number. Each non-blank one is renamed to its PEI_ or PEI_NonDep_ name with the
            // output number. EDUX_ and CCEXP_ follow TCRX_ in this list, so a slot whose only data
            // is in those two fields gets no default TCRX_.
            List<string> depFields = new List<string>() { "L6C1A_", "L6C1C_", "CHDOB_", "L6C3_", "L6C4_", "L6C5_", "CD_", "EIC_", "TCRX_", "EDUX_", "CCEXP_" };
            // pDepCount and nDepCount number the two output lists separately, and each starts at
            // 1.
            int pDepCount = 1;
            int nDepCount = 1;
            bool tcrPossible = false;
            bool parentTCC = false;
            for (int dep = 1; dep <= 22; dep++)
            {
                bool pExistWkrs = false;
                // tcrPossible is reset for every dependent slot. Code "Q" moves the slot to the
                // PEI_NonDep_ numbering.
                tcrPossible = true;
                XmlElement cd = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='{1}{2}' ]", FINFOWKS, "CD_", dep)) as XmlElement;
                if (cd != null && cd.HasAttribute("DATA"))
                {
                    tcrPossible = cd.GetAttribute("DATA") != "Q";
                }
                // This checks the non-dependent counter as it stands before this slot is numbered.
                // Once four non-dependents have been numbered (nDepCount == 5), every later slot
                // goes to the non-dependent list.
                if (nDepCount.Equals(5))
                {
                    tcrPossible = false;
                }

                parentTCC = false;
                XmlElement relField = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='{1}{2}' ]", FINFOWKS, "L6C4_", dep)) as XmlElement;
                if (relField != null && relField.HasAttribute("DATA"))
                {
                    // The relationship text is compared in upper case, so Parent and parent both
                    // count. FOSTERCHILD in any letter case is rewritten to FOSTER CHILD before
                    // the field is renamed below.
                    string RelCode = relField.GetAttribute("DATA").ToUpper();
                    parentTCC = (RelCode == "PARENT" || RelCode == "GRANDPARENT");
                    if (RelCode == "FOSTERCHILD")
                        relField.SetAttribute("DATA", "FOSTER CHILD");
                }
                // Two independent counters number the output. For example, slots with codes L, Q,
                // N become PEI_L6C1A_1, PEI_NonDep_L6C1A_1 and PEI_L6C1A_2. Empty slots still
                // consume a counter value, because outNum is taken before any field is checked.
                string prefix = tcrPossible ? PEIPrefix : "PEI_NonDep_";
                int outNum;
                if (!tcrPossible)
                {
                    outNum = nDepCount++;
                }
                else
                {
                    outNum = pDepCount++;
                }

                foreach (string field in depFields)
                {
                    XmlElement val = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='{1}{2}' ]", FINFOWKS, field, dep)) as XmlElement;
                    // TCRX_ is checked after the other fields in depFields, so pExistWkrs already
                    // reflects whether this slot had any data. Moving TCRX_ earlier in the list
                    // would stop the default "X" from being added.
                    if (field == "TCRX_")
                    {
                        // TCRX is added if not specified and yet we have dependent data
                        if (pExistWkrs)
                        {
                            if (val == null || !val.HasAttribute("DATA") || string.IsNullOrEmpty(val.GetAttribute("DATA").Trim()))
                            {
                                XmlElement FINFOWKSFOrm = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}']", FINFOWKS)) as XmlElement;                                
                                XmlElement newField = Doc.CreateElement("FIELD");
                                // The new TCRX_ field uses the same prefix and output number as
                                // the renamed fields of this slot, for example PEI_TCRX_2. It is
                                // appended at the end of FINFOWKS.
                                newField.SetAttribute("NAME", prefix + field + outNum);
                                newField.SetAttribute("DATA", "X");
                                FINFOWKSFOrm.AppendChild(newField);
                            }
                        }
                    }
                    else
                    {
                        if (val != null && val.HasAttribute("DATA") && !string.IsNullOrEmpty(val.GetAttribute("DATA").Trim()))
                        {
                            pExistWkrs = true;

                            // Renaming in place means the source field no longer exists under its
                            // indexed FINFOWKS name, so later lookups must use the new name.
                            val.SetAttribute("NAME", prefix + field + outNum);

                            // Special compensation
                            if (field == "CD_")
                            {
                                string old = val.GetAttribute("DATA");
                                val.SetAttribute("ORIGINAL_DATA", old);
                                // Example: a slot with CD O and relationship GRANDPARENT ends with
                                // DATA 3 and ORIGINAL_DATA O. With any relationship other than
                                // PARENT or GRANDPARENT it ends as 4. An unexpected code is logged
                                // and kept unchanged.
                                switch (old)
                                {
                                    case "L":
                                        old = "1";
                                        break;
                                    case "N":
                                        old = "2";
                                        break;
                                    case "O":
                                        // "O" maps to 3 only when the relationship text is PARENT
                                        // or GRANDPARENT. L6C4_ is read before this loop for
                                        // exactly that reason.
                                        old = (parentTCC) ? "3" : "4";
                                        break;
                                    case "Q":
                                        // Code "Q" becomes empty. ORIGINAL_DATA still keeps the
                                        // source value.
                                        old = string.Empty;
                                        break;
                                    default:
                                        Log.DebugFormat("Unexpected dependent code of '{0}'.", old);
                                        break;
                                }
                                val.SetAttribute("DATA", old);
                            }
                            else if (field == "EIC_")
                            {
                                string old = val.GetAttribute("DATA");
                                val.SetAttribute("ORIGINAL_DATA", old);
                                // E, S, D and N pass through, H becomes E, and anything else is
                                // logged and kept. ORIGINAL_DATA always holds the source value.
                                switch (old)
                                {
                                    case "E":
                                    case "S":
                                    case "D":
                                    case "N":
                                        break;
                                    case "H":
                                        old = "E";
                                        break;
                                    default:
                                        Log.DebugFormat("Unexpected EIC code of '{0}'.", old);
                                        break;
                                }
                                val.SetAttribute("DATA", old);
                            }
                        }
                    }
                }
            }
        }

              
        private void PreProcessSchB(XmlDocument Doc)
        {
            // Looks only at the first FSCHBTIN form and its numbered items 1 to 28. Values are
            // trimmed before they are copied. The new PEI_ fields are added beside the source
            // fields, which stay unchanged.
            XmlElement FSCHBTin = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}']", "FSCHBTIN")) as XmlElement;
            if (FSCHBTin != null)
            {
                var ForeignFieldSuffixes = new List<string> { "COUNTRY_", "ADDR_", "CITY_", "ST_", "ZIP_" };

                // Schedule B; Part II page 1/2 check for country
                for (int Items = 1; Items <= 28; Items++)
                {
                    bool inForeignAddress = false;
                    bool lockDomesticAddress = false;
                    foreach (string prefix in ForeignFieldSuffixes)
                    {
                        // Example: item 5 with ADDR_5 and CITY_5 filled and no country gives
                        // PEI_DOMESTIC_5 = X, PEI_ADDR_5 and PEI_CITY_5. With COUNTRY_5 filled as
                        // well, it gives PEI_FOREIGN_COUNTRY_5, PEI_FOREIGN_ADDR_5 and
                        // PEI_FOREIGN_CITY_5, and no DOMESTIC marker.
                        string data = FSCHBTin.GetFieldData(prefix + Items.ToString());
                        if (data != null)
                        {
                            data = data.Trim();
                        }
                        if (!string.IsNullOrEmpty(data))
                        {
                            if (prefix == "COUNTRY_")
                                inForeignAddress = true;

                            // Only the first non-empty domestic field sets the DOMESTIC_ marker.
                            // COUNTRY_ is first in the list, so a country seen first forces every
                            // later field to the FOREIGN_ name.
                            if (!inForeignAddress && prefix != "COUNTRY_" && !lockDomesticAddress)
                            {
                                lockDomesticAddress = true;
                                FSCHBTin.SetFieldData(PEIPrefix + "DOMESTIC_" + Items.ToString(), "X");
                            }
                            FSCHBTin.SetFieldData(PEIPrefix + (inForeignAddress ? "FOREIGN_" : "") + prefix + Items.ToString(), data);
                        }
                    }
                }
            }
        }

        private void PreProcessDomesticForeignAddress(XmlDocument Doc, string FormName, List<string> fieldNames)
        {
            // Same logic as Schedule B, applied to every form with the given name, with the first
            // list entry taken as the country field. A form with no non-blank listed field gets no
            // marker and no new fields.
            string countryFieldName = fieldNames[0];
            foreach (XmlElement theForm in Doc.SelectNodes(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}']", FormName)))
            {
                bool inForeignAddress = false;
                bool lockDomesticAddress = false;
                foreach (string fieldName in fieldNames)
                {
                    // The SelectSingleNode result is discarded. The value is read by GetFieldData
                    // on the next line.
                    theForm.SelectSingleNode(StringExtensions.Formats("FIELD [ @NAME='{0}' ]", fieldName));
                    string data = theForm.GetFieldData(fieldName);

                    if (data != null)
                    {
                        data = data.Trim();
                    }
                    if (!string.IsNullOrEmpty(data))
                    {
                        // The country field must be first in fieldNames. If it came later, the
                        // fields before it would be emitted as domestic and set the DOMESTIC
                        // marker.
                        if (fieldName == countryFieldName)
                            inForeignAddress = true;

                        if (!inForeignAddress && fieldName != countryFieldName && !lockDomesticAddress)
                        {
                            lockDomesticAddress = true;
                            theForm.SetFieldData(PEIPrefix + "DOMESTIC", "X");
                        }
                        // Example with the business list: COUNTRY blank with CITY and ZIP filled
                        // gives PEI_DOMESTIC = X, PEI_CITY and PEI_ZIP. With COUNTRY filled, every
                        // non-blank field, the country included, gets a PEI_FOREIGN_ name.
                        theForm.SetFieldData(PEIPrefix + (inForeignAddress ? "FOREIGN_" : "") + fieldName, data);
                    }
                }
            }
        }
 
        private void PreProcessSchC(XmlDocument Doc)
        {
            // Country comes first, as in PreProcessDomesticForeignAddress. This method repeats
            // that logic inline for every FSCHC form and adds a COMX exclusion.
            var ForeignFieldNames = new List<string> { "COUNTRY", "ADDR", "CITY", "ST", "ZIP" };

            // Schedule C - main
            foreach (XmlElement theForm in Doc.SelectNodes(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}']", "FSCHC")))
            {
                // Schedule C COMX - Exclude additional Schedule C
                if (theForm.GetFieldData("COMX") == "1")
                {
                    // In GetReturn, PreProcessAssets runs first and already gives forms with COMX
                    // = 1 this same FSCHC_DNC name.
                    theForm.SetAttribute("NAME", "FSCHC_DNC");
                    continue;
                }

                bool inForeignAddress = false;
                bool lockDomesticAddress = false;
                foreach (string fieldName in ForeignFieldNames)
                {
                    theForm.SelectSingleNode(StringExtensions.Formats("FIELD [ @NAME='{0}' ]", fieldName));
                    string data = theForm.GetFieldData(fieldName);

                    if (data != null)
                    {
                        data = data.Trim();
                    }
                    if (!string.IsNullOrEmpty(data))
                    {
                        if (fieldName == "COUNTRY")
                            inForeignAddress = true;

                        if (!inForeignAddress && fieldName != "COUNTRY" && !lockDomesticAddress)
                        {
                            lockDomesticAddress = true;
                            theForm.SetFieldData(PEIPrefix + "DOMESTIC", "X");
                        }
                        theForm.SetFieldData(PEIPrefix + (inForeignAddress ? "FOREIGN_" : "") + fieldName, data);
                    }
                }
            }
        }

        private void PreProcessSchE(XmlDocument Doc)
        {
            // FC is the country field and stays first. FSTATE and FZIP are part of the list, so
            // with a country present they are copied as PEI_FOREIGN_FSTATE and PEI_FOREIGN_FZIP.
            // Without FC they are copied under domestic names.
            var ForeignFieldNames = new List<string> { "FC", "L1B", "CITY", "ST", "ZIP", "FSTATE", "FZIP" };

            // There is no exclusion test here. FSCHE1WS forms with COX = 1 have already been
            // renamed FSCHE1WS_DNC by PreProcessAssets, so this XPath does not select them.
            foreach (XmlElement theForm in Doc.SelectNodes(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}']", "FSCHE1WS")))
            {
                bool inForeignAddress = false;
                bool lockDomesticAddress = false;
                foreach (string fieldName in ForeignFieldNames)
                {
                    theForm.SelectSingleNode(StringExtensions.Formats("FIELD [ @NAME='{0}' ]", fieldName));
                    string data = theForm.GetFieldData(fieldName);

                    if (data != null)
                    {
                        data = data.Trim();
                    }
                    if (!string.IsNullOrEmpty(data))
                    {
                        // FC is the country field for Schedule E and must stay first in the list.
                        if (fieldName == "FC")
                            inForeignAddress = true;

                        if (!inForeignAddress && fieldName != "FC" && !lockDomesticAddress)
                        {
                            lockDomesticAddress = true;
                            theForm.SetFieldData(PEIPrefix + "DOMESTIC", "X");
                        }
                        theForm.SetFieldData(PEIPrefix + (inForeignAddress ? "FOREIGN_" : "") + fieldName, data);
                    }
                }
            }
        }

        private void PreProcess1099INT(XmlDocument Doc)
        {
            // One PEI_1099INT form is created for each FSCHB L1DSC_ payer row that has text, and
            // appended at the end of TAXRETURN. The FSCHB fields themselves are left in place.
            XmlElement root = Doc.SelectSingleNode("TAXRETURN") as XmlElement;
            XmlNodeList fields = Doc.SelectNodes(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='FSCHB' ] / FIELD [ starts-with(@NAME, '{0}') ]", "L1DSC_"));
            int newTaxFormIdx = 1;
            foreach (XmlElement field in fields)
            {
                string nameAttr = field.GetAttribute("NAME");
                int idx;
                // The row number is the part of the name after "L1DSC_". It is used to find the
                // matching G1AMT_ field on ZFSCHB.
                if (int.TryParse(nameAttr.Substring("L1DSC_".Length), out idx))
                {
                    if (field.HasAttribute("DATA") && !string.IsNullOrEmpty(field.GetAttribute("DATA")))
                    {
                        XmlElement newTaxForm = Doc.CreateElement("TAXFORM");
                        newTaxForm.SetAttribute("NAME", "PEI_1099INT");
                        newTaxForm.SetAttribute("SOURCE", "FSCHB/" + nameAttr);
                        // INSTANCEMAJOR counts only the payer rows that produced a form, so it
                        // runs 1..n with no gaps even when rows are blank.
                        newTaxForm.SetAttribute("INSTANCEMAJOR", newTaxFormIdx.ToString());

                        XmlElement payerField = Doc.CreateElement("FIELD");
                        payerField.SetAttribute("NAME", "PEI_PayerName");
                        payerField.SetAttribute("DATA", field.GetAttribute("DATA"));
                        newTaxForm.AppendChild(payerField);
                        root.AppendChild(newTaxForm);

                        // Only the first ZFSCHB form is searched. Example: payer row L1DSC_4 with
                        // text, when it is the second payer with text, gives INSTANCEMAJOR 2 and
                        // SOURCE FSCHB/L1DSC_4. If ZFSCHB has G1AMT_4 data, the form also gets
                        // PEI_TSJ with that value.
                        XmlElement tsjField = Doc.SelectSingleNode(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='ZFSCHB' ] / FIELD [ @NAME='{0}{1}' ]", "G1AMT_", idx)) as XmlElement;
                        if (tsjField != null && tsjField.HasAttribute("DATA") && !string.IsNullOrEmpty(tsjField.GetAttribute("DATA")))
                        {
                            newTaxForm.SetFieldData("PEI_TSJ", tsjField.GetAttribute("DATA"));
                        }
                        newTaxFormIdx += 1;
                    }
                }
                else
                {
                    Log.DebugFormat("PreProccess1099INT found a Payer Name entry {0} whose ending cannot be parsed to an int.", nameAttr);
                }
            }
        }

        private void PreProcess1099DIV(XmlDocument Doc)
        {
            // Produces PEI_1099DIV forms. Their INSTANCEMAJOR numbering is separate from the
            // PEI_1099INT count and starts again at 1.
            XmlElement root = Doc.SelectSingleNode("TAXRETURN") as XmlElement;
            XmlNodeList fields = Doc.SelectNodes(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='FSCHB' ] / FIELD [ starts-with(@NAME, '{0}') ]", "L5DSC_"));
            int newTaxFormIdx = 1;
            foreach (XmlElement field in fields)
            {
                string nameAttr = field.GetAttribute("NAME");
                int idx;
                // The same pattern as 1099-INT, with L5DSC_ payer rows paired with GQDIV_ on
                // ZFSCHB.
                if (int.TryParse(nameAttr.Substring("L5DSC_".Length), out idx))
                {
                    if (field.HasAttribute("DATA") && !string.IsNullOrEmpty(field.GetAttribute("DATA")))
                    {
                        XmlElement newTaxForm = Doc.CreateElement("TAXFORM");
                        newTaxForm.SetAttribute("NAME", "PEI_1099DIV");
                        newTaxForm.SetAttribute("SOURCE", "FSCHB/" + nameAttr);
                        newTaxForm.SetAttribute("INSTANCEMAJOR", newTaxFormIdx.ToString());

                        XmlElement payerField = Doc.CreateElement("FIELD");
                        payerField.SetAttribute("NAME", "PEI_PayerName");
                        payerField.SetAttribute("DATA", field.GetAttribute("DATA"));
                        newTaxForm.AppendChild(payerField);

                        root.AppendChild(newTaxForm);

                        XmlElement tsjField = Doc.SelectSingleNode(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='ZFSCHB' ] / FIELD [ @NAME='{0}{1}' ]", "GQDIV_", idx)) as XmlElement;
                        if (tsjField != null && tsjField.HasAttribute("DATA") && !string.IsNullOrEmpty(tsjField.GetAttribute("DATA")))
                        {
                            newTaxForm.SetFieldData("PEI_TSJ", tsjField.GetAttribute("DATA"));
                        }

                        newTaxFormIdx += 1;
                    }
                }
                else
                {
                    Log.DebugFormat("PreProccess1099INT found a Payer Name entry {0} whose ending cannot be parsed to an int.", nameAttr);
                }
            }
         }

       private void PreProcessAssets(XmlDocument Doc)
        {
            #region Variables...
            // Asset Descriptions...
            XmlNodeList taxformNodes = Doc.SelectNodes("/TAXRETURN/TAXFORM");
            // One counter per activity kind. Each starts at 0 and is incremented before use, so
            // the first activity of each kind is numbered 001 by the 000 format. actNoAct06 is
            // shared by F4835 on business returns and by F8825WKS. actNoAct07 counts partnership
            // SCHF forms.
            int actNoC = 0;
            int actNoE = 0;
            int actNoF = 0;
            int actNoF4835 = 0;
            int actNoAct06 = 0;
            int actNoAct07 = 0;
            int actNoK1P = 0;
            // skip carries across loop iterations. Asset child forms rely on the document order
            // parent-then-children to inherit the parent's exclusion and its activity number. For
            // example, an FSCHC with COMX=1 causes the FSCHC.FASSC forms that follow it to be left
            // uncopied.
            bool skip = false;
            #endregion
            // Forms are visited in document order, and each asset child form takes the number of
            // the main form counted most recently before it. Inside this switch, break and
            // continue both move on to the next form, because no code follows the switch inside
            // the loop.
            foreach (XmlElement node in taxformNodes)
            {
                if (!node.HasAttribute("NAME")) { continue; }
                string name = node.GetAttribute("NAME");
                switch (name)
                {
                    case "AUTOWKSHT":           // Explicit un-check of asset add
                        // A worksheet with a description is left as is. Only an undescribed
                        // worksheet is renamed to _DNC.
                        if (StringExtensions.NotEmptyOrWhitespace(node.GetFieldData("DESC")))
                        {
                            continue;
                        }
                        node.SetAttribute("NAME", "AUTOWKSHT_DNC");
                        break;

                    case "FSCHC":           // Schedule C - main
                        // Excluded Schedule C forms are renamed and not counted, so the next
                        // counted FSCHC takes the next number. Example: the sequence FSCHC, FSCHC
                        // with COMX = 1, FSCHC gives Sch_C_001, FSCHC_DNC and Sch_C_002.
                        if (node.GetFieldData("COMX") == "1")
                        {
                            node.SetAttribute("NAME", "FSCHC_DNC");
                            skip = true;
                            continue;
                        }
                        actNoC += 1;
                        node.SetAttribute("ActivityID", "Sch_C_" + actNoC.ToString("000"));
                        skip = false;
                        continue;

                    case "FSCHC.FASSC":     // Schedule C - Assets
                        if (skip) { continue; }
                        // The ID is set on the source asset before CopyAsset clones it, so the
                        // PEI_ASSET copy carries the same ActivityID. The source form keeps its
                        // name.
                        node.SetAttribute("ActivityID", "Sch_C_" + actNoC.ToString("000") + "_ASSET");
                        CopyAsset(node);
                        continue;

                    case "FK1PW":           // Partnership K-1 in
                        // FINALX = 1 excludes the K-1 and the FSBEP.FASSP assets that follow it.
                        // On 1040 returns PreProcessK1_1065 runs after this method and so no
                        // longer finds the renamed form.
                        if (node.GetFieldData("FINALX") == "1")
                        {
                            node.SetAttribute("NAME", "FK1PW_DNC");
                            skip = true;
                            continue;
                        }
                        actNoK1P += 1;
                        node.SetAttribute("ActivityID", "K1P_" + actNoK1P.ToString("000"));
                        skip = false;
                        continue;

                    case "FSBEP.FASSP":           // Partnership K-1 Assets
                        if (skip) { continue; }
                        node.SetAttribute("ActivityID", "K1P_" + actNoK1P.ToString("000") + "_ASSET");
                        CopyAsset(node);
                        continue;

                    case "FSCHC.F8829":
                        // SIMPLE = 1 renames the home office form and keeps its former name in
                        // ORIGINAL_NAME. skip is not touched, so this does not affect the assets
                        // that follow.
                        if (node.GetFieldData("SIMPLE") == "1")
                        {
                            node.SetAttribute("ORIGINAL_NAME", "FSCHC.F8829");     // Schedule C - Home Office
                            node.SetAttribute("NAME", "FSCHC.F8829_DNC");
                        }
                        else
                        {
                            // ACTOCCUR ties the home-office form to the Schedule C counted most
                            // recently, so it depends on FSCHC coming before it in document order.
                            node.SetAttribute("ACTOCCUR", actNoC.ToString());
                        }
                        continue;

                    case "FSCHE1WS":        // Schedule E - main
                        // Schedule E uses COX = 1 as its exclusion, not COMX as Schedules C and F
                        // do.
                        if (node.GetFieldData("COX") == "1")
                        {
                            node.SetAttribute("NAME", "FSCHE1WS_DNC");
                            skip = true;
                            continue;
                        }
                        actNoE += 1;
                        node.SetAttribute("ActivityID", "Sch_E_" + actNoE.ToString("000"));
                        skip = false;
                        continue;

                    case "FSCHE1WS.FASSE":  // Schedule E - Assets
                        if (skip) { continue; }
                        node.SetAttribute("ActivityID", "Sch_E_" + actNoE.ToString("000") + "_ASSET");
                        CopyAsset(node);
                        continue;

                    case "FSCHF":           // Schedule F - main
                        if (node.GetFieldData("COMX") == "1")
                        {
                            node.SetAttribute("NAME", "FSCHF_DNC");
                            skip = true;
                            continue;
                        }
                        actNoF += 1;
                        node.SetAttribute("ActivityID", "Sch_F_" + actNoF.ToString("000"));
                        skip = false;
                        continue;

                    case "FSCHF.FASSF":     // Schedule F - Assets
                        if (skip) { continue; }
                        node.SetAttribute("ActivityID", "Sch_F_" + actNoF.ToString("000") + "_ASSET");
                        CopyAsset(node);
                        continue;

                    case F4835:     // Farm Rental Income and Expenses
                        // Individuals mark the disposition with COMX and business returns use
                        // DISP1.
                        if ((ReturnType == ReturnTypes._1040 && node.GetFieldData("COMX") == "1") ||
                            (ReturnType != ReturnTypes._1040 && node.GetFieldData("DISP1") == "1"))
                        {
                            node.SetAttribute("NAME", "F4835_DNC");
                            skip = true;
                            continue;
                        }
                        skip = false;
                        // A 1040 numbers farm rentals with their own F4835_ counter. On business
                        // returns the form goes through PreProcess8825Record with L30T_ as the
                        // other-expense prefix, so it also gets a PEI_F8825WKS copy.
                        if (ReturnType == ReturnTypes._1040)
                        {
                            actNoF4835 += 1;
                            node.SetAttribute("ActivityID", "F4835_" + actNoF4835.ToString("000"));
                        }
                        else
                        {
                            actNoAct06 += 1;
                            // Business returns number Form 4835 and 8825 activities from one
                            // shared counter, actNoAct06, so both numbering sequences interleave.
                            PreProcess8825Record(Doc, actNoAct06, node, "L30T_");
                        }
                        continue;

                    case F8825:     // Rental Real Estate Income and Expenses
                        // F8825WKS is excluded by DISP1 on every return type. Counted forms go
                        // through PreProcess8825Record with T15A_ as the other-expense prefix.
                        if (node.GetFieldData("DISP1") == "1")
                        {
                            node.SetAttribute("NAME", "F8825WKS_DNC");
                            skip = true;
                            continue;
                        }
                        actNoAct06 += 1;
                        PreProcess8825Record(Doc, actNoAct06, node, "T15A_");
                        skip = false;
                        continue;

                    case "F4835.FASSR":     // Farm Rental Income and Expenses - Assets
                    case "F8825WKS.FASS8":      // Rental Real Estate Income and Expenses - Assets
                        if (skip) { continue; }
                        // On a 1040, both asset kinds take the F4835_ counter, F8825WKS.FASS8
                        // included. On business returns, non-vehicle assets take the actNoAct06
                        // number of the rental form before them.
                        if (ReturnType == ReturnTypes._1040)
                        {
                            node.SetAttribute("ActivityID", "F4835_" + actNoF4835.ToString("000") + "_ASSET");
                        }
                        else
                        {
                            // Vehicles go to ACT0
                            var vehicleClasses = new List<string>() { "M1", "M2", "N2" };
                            string assetClass = node.GetFieldData("TYP");
                            // Vehicle classes M1, M2 and N2 go to a shared vehicle activity
                            // instead of the current rental activity.
                            if (vehicleClasses.Any(v => v.Equals(assetClass)))
                            {
                                node.SetAttribute("ActivityID", "3 ACT0 VEHICLE ASSET");
                            }
                            else
                            {
                                node.SetAttribute("ActivityID", "2 ACT 6 8825_" + actNoAct06.ToString("000") + "_ASSET");
                            }
                        }
                        CopyAsset(node);
                        continue;

                    case "FASSMEN.FASS":     // Asset/Depreciation statement..
                        // Vehicles go to ACT0
                        var vehicleOtherClasses = new List<string>() { "M1", "M2", "N2" };
                        // The vehicle test compares TYP exactly, so a lowercase class or one with
                        // padding is not treated as a vehicle. Vehicles get the shared vehicle
                        // activity on every return type, 1040 included, and are always copied.
                        var actOtherClass = node.GetFieldData("TYP");
                        if (vehicleOtherClasses.Any(v => v.Equals(actOtherClass)))
                        {
                            node.SetAttribute("ActivityID", "3 ACT0 VEHICLE ASSET");
                        }
                        else
                        {
                            switch (ReturnType)
                            {
                                case ReturnTypes._1120:
                                    node.SetAttribute("ActivityID", "1 ACT 1 ASSET");
                                    break;
                                case ReturnTypes._1120S:
                                    node.SetAttribute("ActivityID", "1 ACT 2 ASSET");
                                    break;
                                case ReturnTypes._1065:
                                    node.SetAttribute("ActivityID", "1 ACT 3 ASSET");
                                    break;
                                default:
                                    // For other return types, continue leaves the foreach
                                    // iteration, so no ActivityID is set and the asset is not
                                    // copied.
                                    continue;
                            }
                        }
                        // Reached only for vehicles or the three business types, because the
                        // default case above leaves the loop iteration before this call.
                        CopyAsset(node);
                        break;

                    case "SCHF":        // Schedule F Farm Income and Expenses
                        // Only partnership returns count SCHF forms. On other returns the form is
                        // renamed SCHF_DNC and skip is left unchanged, so the skip state from the
                        // last counted main form still applies to later child forms that test it.
                        if (ReturnType == ReturnTypes._1065)
                        {
                            actNoAct07 += 1;
                            node.SetAttribute("ActivityID", "2 ACT 4_" + actNoAct07.ToString("000"));
                        }
                        else
                        {
                            node.SetAttribute("NAME", "SCHF_DNC");
                        }
                        continue;

                    case "SCHF.FASSF":      // Schedule F Farm Income and Expenses - Assets
                        {
                            // Vehicles go to ACT0
                            var vehicleFClasses = new List<string>() { "M1", "M2", "N2" };
                            var fActOtherClass = node.GetFieldData("TYP");
                            if (vehicleFClasses.Any(v => v.Equals(fActOtherClass)))
                            {
                                node.SetAttribute("ActivityID", "3 ACT0 VEHICLE ASSET");
                            }
                            else if (ReturnType == ReturnTypes._1065)
                            {
                                // Example: the second SCHF on a 1065 gets 2 ACT 4_002, and its
                                // non-vehicle assets get 2 ACT 4_002_ASSET.
                                node.SetAttribute("ActivityID", "2 ACT 4_" + actNoAct07.ToString("000") + "_ASSET");
                            }
                            else
                            {
                                // Non-partnership SCHF assets still get copied. The parent SCHF
                                // was renamed to _DNC above, but skip is not set, so it does not
                                // block them.
                                node.SetAttribute("ActivityID", "1 ACT 2_ASSET");
                            }
                            CopyAsset(node);
                        }
                        break;
                }
            }
        }

        private void PreProcessW2s(XmlDocument Doc)
        {
            foreach (XmlElement theForm in Doc.SelectNodes("/TAXRETURN/TAXFORM [ @NAME='FW2W' ]"))
            {
                // A non-blank CCOUNTRY gives all four copied fields foreign names, but the country
                // value itself is not copied. Example: with CCOUNTRY and CADDR filled, CADDR is
                // copied as PEI_FOREIGN_CADDR; without a country it becomes PEI_CADDR. Null or
                // empty values are skipped, while whitespace-only values are copied.
                bool inForeignAddress = !StringExtensions.IsEmptyOrWhitespace(theForm.GetFieldData("CCOUNTRY"));

                //  For foreign PEI_FOREIGN_, domestic is PEI_
                List<String> W2s = new List<string>();
                W2s.Add("CB");
                W2s.Add("CADDR");
                W2s.Add("CST");
                W2s.Add("CZIP");

                foreach (string targetFIEA in W2s)
                {
                    //  Get specified w-2 elements...
                    string targetFEData = theForm.GetFieldData(targetFIEA);

                    if (!string.IsNullOrEmpty(targetFEData))
                    {
                        //  PEI_FOREIGN_CB, PEI_FOREIGN_CADDR, etc. 
                        theForm.SetFieldData(PEIPrefix + (inForeignAddress ? "FOREIGN_" : "") + targetFIEA, targetFEData);
                    }
                }
            }
        }

        private void PreProcessW2Gs(XmlDocument Doc)
        {
			//  Create a form for each occurrence of W-2G data
            List<String> W2GsBE = new List<string>() { "PNAM", "PNAM2"
                                                      ,"PADD", "PCITY", "PST", "PZIP"
                                                      ,"PFADD", "PFCITY", "PFPROV", "PFPOST", "PFCNTRY"
                                                      ,"PFIN"
                                                      ,"PHONE"
                                                      ,"WNAM", "WADD", "WCITY", "WST", "WZIP", "WFADD", "WFCITY", "WFPROV", "WFPOST", "WFCNTRY"
                                                      ,"L9", "L11", "L12", "L13A", "L13B"
                                                       };

            XmlElement theGenInstElem = Doc.SelectSingleNode("TAXRETURN") as XmlElement;
            // Each FW2GW source form can hold up to four W-2G occurrences, in fields suffixed _1
            // to _4. Each occurrence with any listed field filled becomes its own PEI_FW2GW form
            // at the end of TAXRETURN, with the suffix dropped from the field names.
            XmlNodeList W2GNodesToClean = Doc.SelectNodes(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='{0}' ]", "FW2GW"));

            //  PEI_W2G Occurance
            int occurMajor = 1;                                         

            foreach (XmlElement W2GNodeToClean in W2GNodesToClean)
            {
                for (int fieldOccurance = 1; fieldOccurance <= 4; fieldOccurance++)
                {
                    XmlElement NewTaxForm = Doc.CreateElement("TAXFORM");                           //  PEI_W2G
                    NewTaxForm.SetAttribute("NAME", PEIPrefix + "FW2GW");
                    // OCCURRENCE counts across all source forms and advances only when a form is
                    // appended. Example: a first FW2GW with occurrences 1 and 3 filled, followed
                    // by a second with occurrence 1 filled, gives OCCURRENCE 1, 2 and 3.
                    NewTaxForm.SetAttribute("OCCURRENCE", occurMajor.ToString());
                    // An occurrence with no data leaves the created element unattached, so it
                    // never enters the document.
                    bool newTaxFormRequired = false;

                    foreach (string W2GFields in W2GsBE)
                    {
                        string W2GFieldValue = W2GNodeToClean.GetFieldData(W2GFields + "_" + fieldOccurance.ToString());
                        if (!string.IsNullOrEmpty(W2GFieldValue))
                        {
                            NewTaxForm.SetFieldData(W2GFields, W2GFieldValue);
                            newTaxFormRequired = true;
                        }
                    }                                                                                 //  W2GFields

                    //  Insert newTaxForm
                    if (newTaxFormRequired)
                    {
                        theGenInstElem.AppendChild(NewTaxForm);
                        occurMajor += 1;
                    }
                }                                                                                     //  For fieldOccurance
            }                                                                                         //  For W2GNodesToClean
        }

        private void PreProcess1099Rs(XmlDocument Doc)
        {
            foreach (XmlElement F1099Rform in Doc.SelectNodes("/TAXRETURN/TAXFORM [ @NAME='F1099RW' ]"))
            {
                //  Document no rollover occurrence and name change...
                if(F1099Rform.GetFieldData("NOXFER") == "1")
                {
                    // A form with NOXFER = 1 is renamed. The address fields below are still added
                    // to it, because F1099Rform still refers to the same element.
                    F1099Rform.SetAttribute("NAME", "F1099RW_DOTNOTROLL");
                }

                //  Set country indicator for address output
                bool foreignCountry = F1099Rform.HasFieldAndDataIsNOTEmpty("PCOUNTRY");

                //  Set and output foreign or domestic address elements...
                List<string> F1099RFEAS = new List<string>();
                // Only PADD and PCTY are copied. PCOUNTRY decides the prefix, but the country
                // value itself is not copied.
                F1099RFEAS.Add("PADD");
                F1099RFEAS.Add("PCTY");

                foreach (string frm1099RFEA in F1099RFEAS)
                {
                    string address = F1099Rform.GetFieldData(frm1099RFEA);
                    if(!string.IsNullOrEmpty(address))
                    { F1099Rform.SetFieldData(PEIPrefix + (foreignCountry ? "FOREIGN_" : "") + frm1099RFEA, address); }
                }
            }
        }

        private void PreProcess6252Explanations(XmlDocument Doc)
        {
            // Walks all forms in document order, so each F6252.FEXPL32 can be tied to the F6252
            // before it through f6252 and skip.
            XmlNodeList taxformNodes = Doc.SelectNodes("/TAXRETURN/TAXFORM");
            XmlElement f6252 = null;
            bool skip = false;

            foreach (XmlElement node in taxformNodes)
            {
                if (!node.HasAttribute("NAME")) { continue; }
                string name = node.GetAttribute("NAME");
                switch (name)
                {
                    case "F6252":
                        if (node.GetFieldData("FINAL") == "1")
                        {
                            node.SetAttribute("NAME", "F6252_DNC");
                            skip = true;
                            continue;
                        }
                        break;

                    case "F6252.FEXPL32":
                        // The explanation lines are copied into the main 6252 form that came just
                        // before them. Without a preceding form, or when that form is final, they
                        // are dropped.
                        if (skip || f6252 == null) { continue; }

                        foreach (XmlElement field in node.SelectNodes("FIELD [ starts-with(@NAME, 'DET_') ]"))
                        {
                            // Each DET_ field is cloned onto the main form, so the explanation
                            // form keeps its own fields.
                            f6252.AppendChild(field.Clone());
                        }
                        continue;
                    default:
                        continue;
                }

                // Main 6252 handling
                skip = false;
                // Reached only for a non-final F6252, because the default and FEXPL32 cases
                // continue the loop before this point. A non-final form clears skip and becomes
                // the target for the explanation forms that follow it.
                f6252 = node;
                string tin = f6252.GetFieldData("TIN");
                if (!string.IsNullOrEmpty(tin))
                {
                    // determine SSN or EIN
                    string type;
                    // A dash in the third position, as in 12-3456789, is taken to mean an EIN.
                    // Everything else, including an unformatted 9-digit number, is treated as an
                    // SSN.
                    if (tin.Length > 2 && tin.Substring(2, 1) == "-")
                        type = "EIN";
                    else
                        type = "SSN";

                    // The TIN goes to PEI_EIN or PEI_SSN on the main form. An empty TIN writes
                    // neither.
                    f6252.SetFieldData(PEIPrefix + type, tin);
                }
            }
        }

        private void PreProcessK1_1041(XmlDocument Doc)
        {
            // The markers here are set with SetAttribute on the form element. Example: AM = 1, AP
            // unset and no RENTINC make MPY_MPN true, so the inner test passes and only PEI_APN is
            // added next to PEI_MPY. With AM and AP both 1, only the Y markers are set.
            foreach (XmlElement theForm in Doc.SelectNodes(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='{0}' ]", "FK1EW")))
            {
                if (theForm.GetFieldData("L2BX") == "1")
                {
                    // L2BX = 1 renames the K-1, and no markers are added to it.
                    theForm.SetAttribute("NAME", "FK1EW_DNC");
                    continue;
                }

                // This first assignment can be repeated by the checkbox logic below. SetAttribute
                // overwrites, so the duplicates are harmless. Note that PEI_MPN can end up set
                // together with PEI_MPY.
                if (theForm.GetFieldData("A2699") == "1")
                    theForm.SetAttribute("PEI_MPY", "X");
                else if (theForm.HasFieldAndDataIsNOTEmpty("BUSINC"))
                    theForm.SetAttribute("PEI_MPN", "X");

                // Handle MP-checkbox and data
                bool MPY_MPN = false;
                if (theForm.GetFieldData("AM") == "1")
                {
                    theForm.SetAttribute("PEI_MPY", "X");
                    MPY_MPN = true;
                }

                // Handle AP-checkbox and data
                bool APY_APN = false;
                if (theForm.GetFieldData("AP") == "1")
                {
                    theForm.SetAttribute("PEI_APY", "X");
                    APY_APN = true;
                }

                // Handle AP/MP-Addl. Data-checkbox
                if (!(APY_APN && MPY_MPN))
                {
                    if (theForm.HasFieldAndDataIsNOTEmpty("RENTINC") || APY_APN || MPY_MPN)
                    {
                        if (!MPY_MPN) { theForm.SetAttribute("PEI_MPN", "X"); }

                        if (!APY_APN) { theForm.SetAttribute("PEI_APN", "X"); }
                    }
                }
            }
        }

        private void PreProcessK1_1065(XmlDocument Doc)
        {
            // There is no final-K-1 test here: on 1040 returns PreProcessAssets has already
            // renamed FK1PW forms with FINALX = 1, so the XPath does not select them. The rest
            // follows PreProcessK1_1041, using the partnership checkbox names.
            foreach (XmlElement theForm in Doc.SelectNodes(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='{0}' ]", "FK1PW")))
            {
                if (theForm.GetFieldData("A2699") == "1")
                    theForm.SetAttribute("PEI_MPY", "X");
                else if (theForm.HasFieldAndDataIsNOTEmpty("L1"))
		            theForm.SetAttribute("PEI_MPN", "X");
 
                // Handle MP-checkbox and data
                bool MPY_MPN = false;
                if (theForm.GetFieldData("A2706") == "1")
                {
                    theForm.SetAttribute("PEI_MPY", "X");
                    MPY_MPN = true;
                }

                // Handle AP-checkbox and data
                bool APY_APN = false;
                if (theForm.GetFieldData("A2708") == "1")
                {
                    theForm.SetAttribute("PEI_APY", "X");
                    APY_APN = true;
                }

                // Handle AP/MP-Addl. Data-checkbox
                if (!(APY_APN && MPY_MPN))
                {
                    if (theForm.HasFieldAndDataIsNOTEmpty("L2") || APY_APN || MPY_MPN)
                    {
                        if (!MPY_MPN) { theForm.SetAttribute("PEI_MPN", "X"); }

                        if (!APY_APN) { theForm.SetAttribute("PEI_APN", "X"); }
                    }
                }
            }
        }

        private void PreProcessK1_1120S(XmlDocument Doc)
        {
            // Same pattern as the 1041 and 1065 K-1 steps, with S corporation field names. FINALX
            // = 1 excludes the form.
            foreach (XmlElement theForm in Doc.SelectNodes(StringExtensions.Formats("/TAXRETURN/TAXFORM [ @NAME='{0}' ]", "FK1SW")))
            {
                if (theForm.GetFieldData("FINALX") == "1")
                {
                    theForm.SetAttribute("NAME", "FK1SW_DNC");
                    continue;
                }

                if (theForm.GetFieldData("A1541") == "1")
                    theForm.SetAttribute("PEI_MPY", "X");
                else if (theForm.HasFieldAndDataIsNOTEmpty("L1"))
                    theForm.SetAttribute("PEI_MPN", "X");

                // Handle MP-checkbox and data
                bool MPY_MPN = false;
                if (theForm.GetFieldData("A1545") == "1")
                {
                    theForm.SetAttribute("PEI_MPY", "X");
                    MPY_MPN = true;
                }

                // Handle AP-checkbox and data
                bool APY_APN = false;
                if (theForm.GetFieldData("A1547") == "1")
                {
                    theForm.SetAttribute("PEI_APY", "X");
                    APY_APN = true;
                }

                // Handle AP/MP-Addl. Data-checkbox
                if (!(APY_APN && MPY_MPN))
                {
                    if (theForm.HasFieldAndDataIsNOTEmpty("L2") || APY_APN || MPY_MPN)
                    {
                        if (!MPY_MPN) { theForm.SetAttribute("PEI_MPN", "X"); }

                        if (!APY_APN) { theForm.SetAttribute("PEI_APN", "X"); }
                    }
                }
            }
        }

        private void PreProcessBusinessK1INFO1120S(XmlDocument Doc)
        {
            // K1s maps a K-1 index, the text after each field prefix, to the fields collected for
            // it. Prefixes are processed in K1Common order, one prefix across all indexes at a
            // time. That is why SID_ and COUNTRY_ come before the fields that test their results.
            // Each index ends up as one output form.
            var K1s = new Dictionary<string, Dictionary<string, string>>();

            const string baseFormName = "K1INFO";
            var K1Common = new List<string>() { "SID_",      "SHNAME_",  "COUNTRY_", "ADDRESS_",     "SADDR2_",
                                                "SCITY_",    "SST_",     "SZIP_",    "PROVINCE_",    "POSTCODE_",
                                                "O_",        "TY_" };

            XmlElement theForm = Doc.GetForm(baseFormName);
            if (theForm != null)
            {
                foreach (string K1CommonFormFieldName in K1Common)
                {
                    foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", K1CommonFormFieldName)))
                    {
                        // idx is text, for example 3 for SCITY_3. Fields with different prefixes
                        // but the same suffix merge into one K-1 entry.
                        var idx = field.GetAttribute("NAME").Substring(K1CommonFormFieldName.Length);
                        switch (K1CommonFormFieldName)
                        {
                            case "SID_":
                                string sid = theForm.GetFieldData(field.GetAttribute("NAME"));
                                if (Util.IsEinFormat(sid))
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "EIN", sid);
                                }
                                else
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "SSN", sid);
                                }
                                // Every K-1 with a SID_ field starts out marked
                                // DONT_USE_BASIS_WKS. An SPSSBAS form that names its index
                                // replaces the marker further down.
                                SetK1Field(K1s, idx, PEIPrefix + "DONT_USE_BASIS_WKS", "X");
                                break;

                            case "SHNAME_":
                                string entityName = theForm.GetFieldData(field.GetAttribute("NAME"));
                                // This relies on SID_ being processed before SHNAME_ in K1Common.
                                // The EIN check only sees identifiers that have already been
                                // stored.
                                if (K1s.ContainsKey(idx) && K1s[idx].ContainsKey(PEIPrefix + "EIN"))
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "Bus_Name1", entityName);
                                }
                                else
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "Name", entityName);                                } 
                                break;

                            case "COUNTRY_":
                                if (theForm.HasFieldAndDataIsNOTEmpty(field.GetAttribute("NAME")))
                                {
                                    SetK1Field(K1s, idx, "PEI_FOREIGN_COUNTRY", theForm.GetFieldData(field.GetAttribute("NAME")));

                                    // Set the FOREIGN ADDR marker
                                    SetK1Field(K1s, idx, PEIPrefix + "FOREIGN_ADDR", "X");
                                }
                                break;

                            case "SST_":
                            case "SADDR2_":
                            case "ADDRESS_":
                            case "SCITY_":
                            case "SZIP_":
                            case "PROVINCE_":
                            case "POSTCODE_":
                                // COUNTRY_ must come before the address fields in K1Common so that
                                // the foreign marker exists when they are read.
                                bool isForeignAddress = K1s.ContainsKey(idx) && K1s[idx].ContainsKey(PEIPrefix + "FOREIGN_ADDR");
                                if (!isForeignAddress)
                                {
                                    // The marker is looked up under the literal key, which equals
                                    // PEIPrefix + "DOMESTIC_ADDR". Without this check, SetK1Field
                                    // would throw on the second address field because of a
                                    // duplicate key.
                                    if (!K1s.ContainsKey(idx) || !K1s[idx].ContainsKey("PEI_DOMESTIC_ADDR"))
                                    {
                                        SetK1Field(K1s, idx, "PEI_DOMESTIC_ADDR", "X");
                                    }
                                }
                                // Output names keep the source prefix, underscore included,
                                // without the index. Example: a domestic SCITY_2 gives K-1 2 the
                                // fields PEI_DOMESTIC_ADDR = X and PEI_SCITY_; a foreign one gives
                                // PEI_FOREIGN_SCITY_. Address fields are stored even when empty,
                                // and an empty one still adds the DOMESTIC marker when no country
                                // was found.
                                SetK1Field(K1s, idx, PEIPrefix + (isForeignAddress ? "FOREIGN_" : "") + K1CommonFormFieldName, theForm.GetFieldData(field.GetAttribute("NAME")));
                                break;

                            default:
                                // O_ and TY_ take this path and become PEI_O_ and PEI_TY_ for
                                // their index.
                                SetK1Field(K1s, idx, PEIPrefix + K1CommonFormFieldName, theForm.GetFieldData(field.GetAttribute("NAME")));
                                break;
                        }

                    }  // for each fields in .. K1INFO common form fields
                }   // for each K1Common

                //  Process the SPSSBAS Data
                foreach (XmlElement field in Doc.GetForms("SPSSBAS"))
                {
                    // HCOPY must match an index suffix already in K1s. Otherwise the Remove on the
                    // next line throws KeyNotFoundException.
                    var returnNdx = field.GetFieldData("HCOPY");
                    if (!String.IsNullOrWhiteSpace(returnNdx))
                    {
                        // SetK1Field adds the index entry when it is missing, so K1s holds an
                        // entry for returnNdx by the next line. Dictionary.Remove returns false
                        // without throwing when DONT_USE_BASIS_WKS was never set for that index.
                        SetK1Field(K1s, returnNdx, PEIPrefix + "EOY_Stock_Basis", field.GetFieldData("L12"));

                        K1s[returnNdx].Remove(PEIPrefix + "DONT_USE_BASIS_WKS");

                        SetK1Field(K1s, returnNdx, PEIPrefix + "USE_BASIS_WKS", "X");
                    }
                }
                //  SET K1 field data, by K1 occurrence.

                foreach (var kvp in K1s)
                {
                    // One output form is created or fetched per K1 index, and that key becomes the
                    // occurrence.
                    XmlElement anAddition = Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_K1", kvp.Key);
                    foreach (var nv in kvp.Value)
                    {
                        // Each K-1 index gives one form named from the return type, for example
                        // PEI__1120S_K1, holding every field collected for that index.
                        anAddition.SetFieldData(nv.Key, nv.Value);
                    }
                }
            }
        }

        private void PreProcessBusinessK1INFO1065(XmlDocument Doc)
        {
            var K1s = new Dictionary<string, Dictionary<string, string>>();

             const string baseFormName = "SCHK1WKS";
             // The partnership version reads SCHK1WKS. PID_ plays the part of SID_, COUNTRY_ comes
             // before the address prefixes, and FGOV_ comes before TY_. Fields with other prefixes
             // in the list are copied under PEI_ plus the prefix. Unlike the 1120S version, there
             // is no DONT_USE_BASIS_WKS marker and no basis step.
             var K1Common = new List<string>() { "PID_",      "PNAME_",  "COUNTRY_", "PADDRESS_",     "PNXTLINE_",
                                                "PCITY_",    "PST_",     "PZIP_",    "PROVINCE_",    "POSTCODE_", 
                                                "FGOV_",     "TY_" ,     "PGENL_",  "PLTD_",        "FF_",
                                                "RETIRE_",   "TMP_",    "YP_",     "YL_",          "YO_" };

            XmlElement theForm = Doc.GetForm(baseFormName);
            if (theForm != null)
            {
                foreach (string K1CommonFormFieldName in K1Common)
                {
                    foreach (XmlElement field in theForm.SelectNodes(StringExtensions.Formats("FIELD [ starts-with(@NAME, '{0}') ]", K1CommonFormFieldName)))
                    {
                        var idx = field.GetAttribute("NAME").Substring(K1CommonFormFieldName.Length);
                        switch (K1CommonFormFieldName)
                        {
                            case "PID_":
                                string sid = theForm.GetFieldData(field.GetAttribute("NAME"));
                                if (Util.IsEinFormat(sid))
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "EIN", sid);
                                }
                                else
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "SSN", sid);
                                }
                                break;

                            case "PNAME_":
                                string entityName = theForm.GetFieldData(field.GetAttribute("NAME"));
                                if (K1s.ContainsKey(idx) && K1s[idx].ContainsKey(PEIPrefix + "EIN"))
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "Bus_Name1", entityName);
                                }
                                else
                                {
                                    SetK1Field(K1s, idx, PEIPrefix + "Name", entityName);                                } 
                                break;

                            case "COUNTRY_":
                                if (theForm.HasFieldAndDataIsNOTEmpty(field.GetAttribute("NAME")))
                                {
                                    SetK1Field(K1s, idx, "PEI_FOREIGN_COUNTRY", theForm.GetFieldData(field.GetAttribute("NAME")));

                                    // Set the FOREIGN ADDR marker
                                    SetK1Field(K1s, idx, PEIPrefix + "FOREIGN_ADDR", "X");
                                }
                                break;

                            case "PST_":
                            case "PCITY_":
                            case "PADDRESS_":
                            case "PNXTLINE_":
                            case "PROVINCE_":
                            case "POSTCODE_":
                            case "PZIP_":
                                bool isForeignAddress = K1s.ContainsKey(idx) && K1s[idx].ContainsKey(PEIPrefix + "FOREIGN_ADDR");
                                if (!isForeignAddress)
                                {
                                    if (!K1s.ContainsKey(idx) || !K1s[idx].ContainsKey("PEI_DOMESTIC_ADDR"))
                                    {
                                        // The test and the add use equal keys, so each K1 gets a
                                        // single DOMESTIC_ADDR marker.
                                        SetK1Field(K1s, idx, PEIPrefix + "DOMESTIC_ADDR", "X");
                                    }
                                }
                                SetK1Field(K1s, idx, PEIPrefix + (isForeignAddress ? "FOREIGN_" : "") + K1CommonFormFieldName, theForm.GetFieldData(field.GetAttribute("NAME")));
                                break;

                            case "TY_":
                                var EntityKind = theForm.GetFieldData(field.GetAttribute("NAME"));
                                // FGOV_ comes before TY_ in K1Common, so the flag is present when
                                // TY_ is read. The entity type is then replaced by a key of the
                                // TypeOfPartner static map.
                                if (K1s.ContainsKey(idx) && K1s[idx].ContainsKey(PEIPrefix + "FGOV_"))
                                {
                                    // Example: a partner with FGOV_ data and TY_ NLP gets PEI_TY_
                                    // = PEI_NOM_FGOV, and one with TY_ GP gets PEI_TY_ = PEI_FGOV.
                                    EntityKind = EntityKind.StartsWith("N") ? PEI_NOMINEE_FGOV : PEI_FGOV;
                                }
                                SetK1Field(K1s, idx, PEIPrefix + K1CommonFormFieldName, EntityKind);
                                break;

                            default:
                                SetK1Field(K1s, idx, PEIPrefix + K1CommonFormFieldName, theForm.GetFieldData(field.GetAttribute("NAME")));
                                break;
                        }

                    }  // for each fields in .. SCHK1WKS common form fields
                }   // for each K1Common


                //  SET K1 field data, by K1 occurrence.
                foreach (var kvp in K1s)
                {
                    XmlElement anAddition = Doc.GetOrAddForm(PEIPrefix + ReturnType.ToString() + "_K1", kvp.Key);
                    foreach (var nv in kvp.Value)
                    {
                        anAddition.SetFieldData(nv.Key, nv.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the inner dictionary for an index on first use, so callers can add fields for a
        /// new index without checking for it first.
        /// </summary>
        private void SetK1Field(Dictionary<string, Dictionary<string, string>> K1s, string Ndx, string field, string data)
        {
            if (!K1s.ContainsKey(Ndx))
            {
                K1s.Add(Ndx, new Dictionary<string, string>());
            }
            // Dictionary.Add throws on a duplicate field for the same index. Callers must set each
            // field at most once per K1.
            K1s[Ndx].Add(field, data);
        }


        /// <summary>
        /// Clones the whole asset form, records its name in OLDNAME, renames the clone PEI_ASSET
        /// and appends it at the end of the same parent. Callers set ActivityID before calling, so
        /// the clone carries it. The source keeps its name.
        /// </summary>
        private void CopyAsset(XmlElement TaxForm)
        {
            XmlElement ClonedForm = (XmlElement)TaxForm.Clone();
            ClonedForm.SetAttribute("OLDNAME", ClonedForm.GetAttribute("NAME"));
            ClonedForm.SetAttribute("NAME", "PEI_ASSET");
            TaxForm.ParentNode.AppendChild(ClonedForm);
        }

        /// <summary>
        /// Renames the first field of each given name on the named form by putting PEIPrefix and
        /// Prefix in front of it. Example: Prefix FOREIGN_ turns USCITY into PEI_FOREIGN_USCITY. A
        /// field that does not exist is skipped.
        /// </summary>
        private void RenameField(XmlDocument Doc, string Form, string Prefix, params string[] Fields)
        {
            foreach (string Field in Fields)
            {
                XmlElement F = Doc.SelectSingleNode(StringExtensions.Formats("TAXRETURN/TAXFORM [ @NAME='{0}'] / FIELD [ @NAME='{1}' ]", Form, Field)) as XmlElement;
                if (F != null)
                {
                    F.SetAttribute("NAME", PEIPrefix + Prefix + F.GetAttribute("NAME"));
                }
            }
        }
        #endregion

        #region Compute functions
        /// <summary>
        /// Evaluates a named formula and returns a string. The result is empty for an unknown
        /// formula, or for a missing or unknown subformula. The ASSET branches that depend on
        /// return type read ReturnType, so they reflect the return most recently loaded through
        /// GetReturn.
        /// </summary>
        public string Compute(XmlElement elForm, string formula, params string[] args)
        {
            Log.DebugFormat("ProSeriesImporter.Compute called for formula {0}", formula);

            // The formula is split on '.'. For example, "asset.class" gives ASSET with the
            // subformula CLASS, and matching is case-insensitive.
            string[] componentParts = formula.ToUpper().Split('.');

            for (int idx = 0; idx < args.Length; idx++)
            {
                // Null arguments become "". Every argument is trimmed in place, so the caller's
                // array is modified.
                if (args[idx] == null) { args[idx] = ""; }
                args[idx] = args[idx].Trim();
                if (debugProSeries)
                {
                    Log.DebugFormat("ARG{0} = '{1}'", idx, args[idx]);
                }
            }

            // Matching uses the first upper-cased part. Any text after the second part is ignored,
            // so ASSET.CLASS.X behaves like ASSET.CLASS.
            switch (componentParts[0])
            {
                /***********************************************************
                 * General Information Processing
                 ***********************************************************/
                #region General Information Processing

                case "PREPROCESSEXCHANGE":
                    {
                        string final = string.Empty;
                        string notaxpayer = string.Empty;
                        string notdep = string.Empty;
                        string spouse = string.Empty;
                        string n8879 = string.Empty;
                        string nampo = string.Empty;
                        string eic1099 = string.Empty;
                        string noF4868 = string.Empty;

                        // Arguments are read by position in this order: final, no taxpayer, not
                        // dependent, spouse, 8879, nampo, eic1099, no 4868. Missing trailing
                        // arguments stay empty.
                        if (args.Length > 0) { final = args[0]; }
                        if (args.Length > 1) { notaxpayer = args[1]; }
                        if (args.Length > 2) { notdep = args[2]; }
                        if (args.Length > 3) { spouse = args[3]; }
                        if (args.Length > 4) { n8879 = args[4]; }
                        if (args.Length > 5) { nampo = args[5]; }
                        if (args.Length > 6) { eic1099 = args[6]; }
                        if (args.Length > 7) { noF4868 = args[7]; }

                        // Example: final 0, notaxpayer empty and notdep 0 give N, because notdep
                        // is cleared to empty. A notaxpayer of 0 would give Y, since only notdep,
                        // eic1099 and noF4868 get the zero test.
                        int number;
                        // A numeric zero counts as not set. Any other non-empty text, numeric or
                        // not, counts as an exclusion.
                        if (!string.IsNullOrEmpty(notdep) && int.TryParse(notdep, out number) && number == 0) { notdep = string.Empty; }
                        if (!string.IsNullOrEmpty(eic1099) && int.TryParse(eic1099, out number) && number == 0) { eic1099 = string.Empty; }
                        if (!string.IsNullOrEmpty(noF4868) && int.TryParse(noF4868, out number) && number == 0) { noF4868 = string.Empty; }

                        // Return values
                        //		"Y"		Exclude from returns to be Exchanged
                        //		"N"		Include in returns to be Exchanged

                        // Only include if there are no archive or exclusion settings of any kind
                        if (final == "1" || !string.IsNullOrEmpty(notaxpayer + notdep + spouse + n8879 + nampo + eic1099 + noF4868))
                        {
                            return "Y";
                        }
                        else
                        {
                            return "N";
                        }
                    }

                case "PREPROCESSOVERRIDE99":
                    {
						string override98 = string.Empty;
                        string IsLA1099 = string.Empty;
                        string IsAutoFlex1099 = string.Empty;
                        string IsFinalFlex1099 = string.Empty;
                        string CASO = string.Empty;
                        string NCARB = string.Empty;
                        string NCOAL = string.Empty;
                        string NGASP = string.Empty;

						if (args.Length > 0) { override98 = args[0]; } 
                        if (args.Length > 1) { IsLA1099 = args[1]; }
                        if (args.Length > 2) { IsAutoFlex1099 = args[2]; }
                        if (args.Length > 3) { IsFinalFlex1099 = args[3]; }
                        if (args.Length > 4) { CASO = args[4]; }
                        if (args.Length > 5) { NCARB = args[5]; }
                        if (args.Length > 6) { NCOAL = args[6]; }
                        if (args.Length > 7) { NGASP = args[7]; }

                        // Gives Y when any flag is exactly 1, or when IsFinalFlex1099 is 2. There
                        // is no zero test here, so any other value, including 0, blank or other
                        // text, does not count.
                        if (override98 == "1"  || IsLA1099 == "1" ||
							IsAutoFlex1099 == "1" || IsFinalFlex1099 == "1" || IsFinalFlex1099 == "2" ||
							CASO == "1" || NCARB == "1" || NCOAL == "1" ||
							NGASP == "1")                
                        {
                            return "Y";
                        }
                        else
                        {
                            return "N";
                        }
                    }

                case "PREPROCESSVEHICLEOVERRIDE98":
                    {
                        string isAuto = string.Empty;
                        string isLightTruck = string.Empty;
                        string isHeavyTruck = string.Empty;
                        string isHeavySUV = string.Empty;
                        string isFallingWater = string.Empty;

                        string MACTS = string.Empty;
                        string ISL = string.Empty;
                        string NCARB = string.Empty;

                        // isHeavyTruck accepts 1 or 2. isFallingWater and ISL count when they hold
                        // any text other than a numeric zero. The remaining flags must be exactly
                        // 1.
                        if (args.Length > 0) { isAuto = args[0]; }
                        if (args.Length > 1) { isLightTruck = args[1]; }
                        if (args.Length > 2) { isHeavyTruck = args[2]; }
                        if (args.Length > 3) { isHeavySUV = args[3]; }
                        // args[4] is never read, so the argument positions are not contiguous.
                        if (args.Length > 5) { isFallingWater = args[5]; }
                        if (args.Length > 6) { MACTS = args[6]; }
                        if (args.Length > 7) { ISL = args[7]; }
                        if (args.Length > 8) { NCARB = args[8]; }

                        int number;
                        if (!string.IsNullOrEmpty(isFallingWater) && int.TryParse(isFallingWater, out number) && number == 0) { isFallingWater = string.Empty; }
                        if (!string.IsNullOrEmpty(ISL) && int.TryParse(ISL, out number) && number == 0) { ISL = string.Empty; }

                        if (isAuto == "1" || isLightTruck == "1" || isHeavyTruck == "1" || isHeavyTruck == "2" || isHeavySUV == "1" || 
                            !string.IsNullOrEmpty(isFallingWater) || MACTS == "1" || !string.IsNullOrEmpty(ISL) ||
                            NCARB == "1")
                        {
                            return "Y";
                        }
                        else
                        {
                            return "N";
                        }
                    }

				#endregion

                /***********************************************************
                 * From Investments
                 ***********************************************************/
                #region From Investments

                case "SPECBONUS":
                    {
                        string TransactionDate = string.Empty;
                        string Amount = string.Empty;

                        if (args.Length > 0) { TransactionDate = args[0]; }
                        if (args.Length > 1) { Amount = args[1]; }

                        DateTime outDateTime;
                        // TryParseExact with yyyyMMdd accepts only eight-digit dates. SPECBONUS
                        // returns Amount when the year equals TAX_YEAR, and PRIORSPECBONUS when it
                        // differs, so for a parsable date exactly one of them returns the amount.
                        // An unparsable or empty date gives an empty string from both.
                        if (DateTime.TryParseExact(TransactionDate, "yyyyMMdd", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out outDateTime))
                        {
                            if (outDateTime.Year.ToString() == ConverterUtil.Util.TAX_YEAR)
                            {
                                return Amount;
                            }
                        }

                        return "";
                    }
                case "PRIORSPECBONUS":
                    {
                        string TransactionDate = string.Empty;
                        string Amount = string.Empty;

                        if (args.Length > 0) { TransactionDate = args[0]; }
                        if (args.Length > 1) { Amount = args[1]; }

                        DateTime outDateTime;
                        if (DateTime.TryParseExact(TransactionDate, "yyyyMMdd", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out outDateTime))
                        {
                            if (outDateTime.Year.ToString() != ConverterUtil.Util.TAX_YEAR)
                            {
                                return Amount;
                            }
                        }

                        return "";
                    }

                #endregion

                /***********************************************************
                 * Asset class, method and convention
                 ***********************************************************/
                #region Asset class, method and convention
                case "ASSET":   // This resolves the asset class, method and convention
                    {                       
                        // All values are computed before the subformula is chosen. Class, method
                        // and convention therefore come from the same inputs, and the class
                        // already includes any change GetMethod makes.
                        if (componentParts.Length > 1)
                        {
                            Log.Debug("ASSET processing");
                            
                            /* A */ string ASSETYPE = string.Empty;
                            /* B */ string DEPRTYPE = string.Empty;
                            /* C */ string IRCSection = string.Empty;
                            /* D */ string meth = string.Empty;
                            /* E */ string life = string.Empty;               // NOTE: revised after selecting to force it to be in a certain format
                            /* F */ string conv = string.Empty;
                            /* G */ string IsExchange = string.Empty;
                            /* H */ string Override99 = string.Empty;
                            /* I */ string auto = string.Empty;
                            /* J */ string truck = string.Empty;
                            /* K */ string lightTruck = string.Empty;
                            /* L */ string heavySUV = string.Empty;
                            /* M */ string falling = string.Empty;
							/* N */ string isMACRS = string.Empty;
							/* O */ string state = string.Empty;
							/* P */ string stateConvention = string.Empty;
                            if (args.Length > 0) { ASSETYPE = args[0]; }
                            if (args.Length > 1) { DEPRTYPE = args[1]; }
                            if (args.Length > 2) { IRCSection = args[2]; }
                            if (args.Length > 3) { meth = args[3]; }
                            if (args.Length > 4) { life = args[4]; }
                            if (args.Length > 5) { conv = args[5]; }
                            if (args.Length > 6) { IsExchange = args[6]; }
                            if (args.Length > 7) { Override99 = args[7]; }
                            if (args.Length > 8) { auto = args[8]; }
                            if (args.Length > 9) { truck = args[9]; }
                            if (args.Length > 10) { lightTruck = args[10]; }
                            if (args.Length > 11) { heavySUV = args[11]; }
                            if (args.Length > 12) { falling = args[12]; }
							if (args.Length > 13) { isMACRS = args[13]; }
							if (args.Length > 14) { state = args[14]; }
							if (args.Length > 15) { stateConvention = args[15]; }

							Log.DebugFormat("COMPUTE ASSET inputs:  assettype={0} deprtype={1} ircsection={2} meth={3} life={4} conv={5} isexchange={6} override99={7} auto={8} truck={9} electric={10} heavysuv={11} macrstbl={12} indian={13} methst={14} convst={15}",
											ASSETYPE, DEPRTYPE, IRCSection, meth, life, conv, IsExchange, Override99, auto, truck, lightTruck, heavySUV, falling, isMACRS, state, stateConvention);

                            //  Determine useful life in the format #.#
                            decimal outLife;
                            // decimal.TryParse follows the current culture, so whether a comma or
                            // a period is read as the decimal separator depends on the machine
                            // settings.
                            if(decimal.TryParse(life, out outLife))
                            {
                                // The life is normalized so that the class switch below can match
                                // it exactly. For example, "39.00" becomes "39" and "31.50"
                                // becomes "31.5". A non-numeric, non-empty life stays as it was.
                                life =  outLife.ToString("#0.#");
                                if (debugProSeries)
                                {
                                    Log.DebugFormat("Reformatted life to '{0}'", life);
                                }
                            }
                            if (string.IsNullOrEmpty(life))
                            {
                                // The 1.0 default applies only to an empty life. An unparsable
                                // value is kept.
                                life = "1.0";
                                if (debugProSeries)
                                {
                                    Log.Debug("Invalid life and recovery period specified, defaulted to 1.0");
                                }
                            }

                            //   Determine the 2 digit class code; default "98"
                            string PLANTS_CODE_DB = string.Empty;
                            // Exchange, falling and MACRS flags take priority over Override99 and
                            // over the asset type.
                            if(IsExchange == "Y" || falling == "1" || isMACRS == "1")
                            {
                                // Example: IsExchange Y gives 98 even for ASSETYPE A. The SL, 15,
                                // HY rule and GetMethod below can still change that value.
                                PLANTS_CODE_DB = "98";
                            }
                            else if (Override99 == "Y")
                            {
                                 PLANTS_CODE_DB = "99";
                            }
                            else if(!string.IsNullOrWhiteSpace(ASSETYPE))
                            {
                                switch(ASSETYPE)
                                {
                                    // Example: ASSETYPE D gives 03 at this point. A D asset with
                                    // an empty or unrecognized method is later changed to 98 by
                                    // GetMethod.
                                    case "A":
                                        PLANTS_CODE_DB = "02";
                                        break;
                                    case "B":
                                    case "C":
                                    case "E1":
                                    case "E2":
                                        PLANTS_CODE_DB = "04";
                                        break;
                                    case "D":
                                        PLANTS_CODE_DB = "03";
                                        break;
                                    case "F":
                                        PLANTS_CODE_DB = "22";
                                        break;
                                    case "G":
                                        PLANTS_CODE_DB = "05";
                                        break;
                                    case "H":
                                        PLANTS_CODE_DB = "10";
                                        break;
                                    case "I":
                                        PLANTS_CODE_DB = "12";
                                        break;
									case "J1":
										// life is already normalized, so 39.0 arrives as 39 and
										// matches. A J1 life not in this list leaves the class
										// empty, and the default below then sets 98. An empty life
										// was turned into 1.0 above and also falls through.
										switch (life)
										{
											case "31.5":
												PLANTS_CODE_DB = "13";
												break;
											case "39":
												PLANTS_CODE_DB = "14";
												break;
											case "18":
												PLANTS_CODE_DB = "16";
												break;
											case "19":
												PLANTS_CODE_DB = "17";
												break;
											default:
												break;
										}

										break;
									case "J2":
									case "J3":
									case "J4":
										PLANTS_CODE_DB = "11";
										break;
									case "K":
										PLANTS_CODE_DB = "01";
										break;
                                    // The Contains tests run in order, and the first hit wins: a
                                    // section text containing both 169 and 197 gives 90. No hit,
                                    // including an empty section, gives 99.
                                    case "L":
										// Broken down by the IRC section
										if (IRCSection.Contains("169"))
                                             PLANTS_CODE_DB = "90";
										else if (IRCSection.Contains("171"))
											PLANTS_CODE_DB = "91";
										else if (IRCSection.Contains("174"))
											PLANTS_CODE_DB = "92";
										else if (IRCSection.Contains("178"))
											PLANTS_CODE_DB = "93";
										else if (IRCSection.Contains("194"))
											PLANTS_CODE_DB = "94";
										else if (IRCSection.Contains("195"))
											PLANTS_CODE_DB = "95";
										else if (IRCSection.Contains("197"))
											PLANTS_CODE_DB = "96";
										else
											PLANTS_CODE_DB = "99";
                                        break;
									case "M1":
                                        PLANTS_CODE_DB = "06";
                                        break;
                                    case "M2":
                                        PLANTS_CODE_DB = "08";
                                        break;
                                    case "N2":
                                        PLANTS_CODE_DB = "09";
                                        break;
                                    case "N1":
                                        PLANTS_CODE_DB = "98";
                                        break;
                                   // P and Q depend on return type in opposite ways. P gives 30 on
                                   // business returns and 98 on a 1040, while Q gives 22 on a 1040
                                   // and 98 elsewhere.
                                   case "P":
                                        if( ReturnType != ReturnTypes._1040 )
                                        {
                                            PLANTS_CODE_DB = "30";
                                        }
                                        else
                                        {
                                            PLANTS_CODE_DB = "98";
                                        }
                                        break;
                                   case "Q":
                                        if( ReturnType == ReturnTypes._1040 )
                                        {
                                            PLANTS_CODE_DB = "22";
                                        }
                                        else
                                        {
                                            PLANTS_CODE_DB = "98";
                                        }
                                        break;
                                    case "R":
                                        PLANTS_CODE_DB = "22";
                                        break;
                                    case "O":
                                    case "Z":
                                        // Z always takes this path; O does so only on a 1040, and
                                        // O on a business return gives 98. AMORT outranks the
                                        // vehicle flags. Among the flags, auto alone gives 06,
                                        // truck gives 08 even when auto is set, and light truck
                                        // and heavy SUV give 07 and 09. Example: auto 1 with light
                                        // truck 1 gives 07.
                                        if (ReturnType == ReturnTypes._1040 || ASSETYPE == "Z")
                                        {
                                            if (DEPRTYPE == "AMORT")
                                            {
                                                PLANTS_CODE_DB = "99";
                                            }
                                            else if (auto == "1" || truck == "1" || lightTruck == "1" || heavySUV == "1")
                                            {
                                                if (auto == "1" && truck != "1" && lightTruck != "1")
                                                    PLANTS_CODE_DB = "06";
                                                else if (truck == "1")
                                                    PLANTS_CODE_DB = "08";
                                                else if (lightTruck == "1")
                                                    PLANTS_CODE_DB = "07";
                                                else if (heavySUV == "1")
                                                    PLANTS_CODE_DB = "09";
                                                else
                                                    PLANTS_CODE_DB = "98";
                                            }
                                            else
                                            {
                                                PLANTS_CODE_DB = "98";
                                            }
                                        }
                                        else
                                        {
                                            PLANTS_CODE_DB = "98";
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            
                            if(string.IsNullOrEmpty(PLANTS_CODE_DB))
                            {
                                // Default "98"
                                // Used when an acceptable match against the above specifications is not possible 
                                PLANTS_CODE_DB = "98";
                            }
                            
                            // This runs after the type switch, so a 15-year straight-line
                            // half-year asset becomes class 18 even when an override chose 98 or
                            // 99. GetMethod can still reset it to 98.
                            if (meth == "SL" && life == "15" && conv == "HY")
                            {
                                // Example: a life of 15.0 is normalized to 15, so method SL, life
                                // 15.0 and convention HY give 18.
                                PLANTS_CODE_DB = "18";
                            }

                            
                            // Depreciation method
                            string PLANTS_METHOD_CD = GetMethod(meth, ref PLANTS_CODE_DB);
                            
                            // Convention (expected)
                            string EOY_CONVENTION_CD = GetConvention(conv);
                            
                            // Determine state method from depr type code			
							string STATE_METHOD_CD = GetMethod(state, ref PLANTS_CODE_DB, true);

							// determine state convention from state type code
							string EOY_STATE_CONVENTION_CD = GetConvention(stateConvention);

							// GetMethod runs twice on the same class variable. The federal call
							// sets 98 for an empty or unknown method; the state call sets 98 only
							// for a non-blank unknown one. Example: ASSETYPE A with SL gives class
							// 02 and method S/L. With an empty method it gives class 98 and an
							// empty method code.
							switch (componentParts[1])
                            {
                                case "CLASS":
                                    return PLANTS_CODE_DB;
                                case "METH":
                                    return PLANTS_METHOD_CD;
                                case "CONV":
                                    return EOY_CONVENTION_CD;
								case "METHST":
									return STATE_METHOD_CD;
								case "CONVST":
									return EOY_STATE_CONVENTION_CD;
								default:
                                    Log.WarnFormat("Compute: Subformula parameter '{0}' does not exist. Specified formula: {1}", componentParts[1], formula);
                                    return "";
                            }
                        }
                        else
                        {
                            Log.WarnFormat("Compute: Formula '{0}' requires additional second parameter for return value", formula);
                            return "";
                        }
                    }
                
				case "VEHICLE":
                    {
                        // Vehicle version of ASSET. PLANTS_OVERRIDE Y gives 98, not 99, and the
                        // type is matched against full labels such as A1 - AUTO. Arguments are
                        // only trimmed, not upper-cased, so a label must match in letter case and
                        // inner spacing. There is no state method or convention here, and the SL,
                        // 15, HY rule does not apply.
                        if (componentParts.Length > 1)
                        {
                            Log.Debug("ASSET processing");

                            /* A */ string ASSET_TYPE = string.Empty;
                            /* B */ string DEPR_TYPE = string.Empty;
                            /* C */ string IRC_SECTION = string.Empty;
                            /* D */ string DEPR_METHOD = string.Empty;
                            /* E */ string PLANTS_LIFE = string.Empty;               // NOTE: revised after selecting to force it to be in a certain format
                            /* F */ string TAX_CONVENTION = string.Empty;
                            /* G */ string IS_NEW_DCUT_FORMAT = string.Empty;
                            /* H */ string PLANTS_OVERRIDE = string.Empty;
                            /* I */ string IS_AUTO = string.Empty;
                            /* J */ string IS_LIGHT_TRUCK = string.Empty;
                            /* K */ string IS_ELECTRIC = string.Empty;
                            /* L */ string IS_HEAVY_SUV = string.Empty;
                            /* M */ string IS_MACRS_TABLE = string.Empty;
                            /* N */ string IS_INDIAN = string.Empty;
                            if (args.Length > 0) { ASSET_TYPE = args[0]; }
                            if (args.Length > 1) { DEPR_TYPE = args[1]; }
                            if (args.Length > 2) { IRC_SECTION = args[2]; }
                            if (args.Length > 3) { DEPR_METHOD = args[3]; }
                            if (args.Length > 4) { PLANTS_LIFE = args[4]; }
                            if (args.Length > 5) { TAX_CONVENTION = args[5]; }
                            if (args.Length > 6) { IS_NEW_DCUT_FORMAT = args[6]; }
                            if (args.Length > 7) { PLANTS_OVERRIDE = args[7]; }
                            if (args.Length > 8) { IS_AUTO = args[8]; }
                            if (args.Length > 9) { IS_LIGHT_TRUCK = args[9]; }
                            if (args.Length > 10) { IS_ELECTRIC = args[10]; }
                            if (args.Length > 11) { IS_HEAVY_SUV = args[11]; }
                            if (args.Length > 12) { IS_MACRS_TABLE = args[12]; }
                            if (args.Length > 13) { IS_INDIAN = args[13]; }

                            Log.DebugFormat("COMPUTE ASSET inputs:  assettype={0} deprtype={1} ircsection={2} meth={3} life={4} conv={5} isexchange={6} override99={7} auto={8} truck={9} electric={10} heavysuv={11} macrstbl={12} indian={13}",
                                            ASSET_TYPE, DEPR_TYPE, IRC_SECTION, DEPR_METHOD, PLANTS_LIFE, TAX_CONVENTION, IS_NEW_DCUT_FORMAT, PLANTS_OVERRIDE, IS_AUTO, IS_LIGHT_TRUCK, IS_ELECTRIC, IS_HEAVY_SUV, IS_MACRS_TABLE, IS_INDIAN);

                            //  Determine useful life in the format #.#
                            decimal outLife;

                            if(decimal.TryParse(PLANTS_LIFE, out outLife))	
                            {
                                PLANTS_LIFE =  outLife.ToString("#0.#");
                                if (debugProSeries)
                                {
                                    Log.DebugFormat("Reformatted life to '{0}'", PLANTS_LIFE);
                                }
                            }
                            if (string.IsNullOrEmpty(PLANTS_LIFE))
                            {
                                PLANTS_LIFE = "1.0";
                                if (debugProSeries)
                                {
                                    Log.Debug("Invalid life and recovery period specified, defaulted to 1.0");
                                }
                            }
                            
                            //   Determine the 2 digit class code; default "98"
                            string PLANTS_CODE_DB = string.Empty;
                            if (PLANTS_OVERRIDE == "Y")
                            {
                                 PLANTS_CODE_DB = "98";
                            }
                            else if(!string.IsNullOrWhiteSpace(ASSET_TYPE))
                            {
                                
                                switch(ASSET_TYPE)
                                {
                                    case "A1 - AUTO":
                                        PLANTS_CODE_DB = "06";
                                        break;
                                    case "A2 - LT TRUCK/VAN/SUV":
                                        PLANTS_CODE_DB = "08";
                                        break;
                                    case "B1 - TRUCK OR VAN":
                                    case "C - HEAVY TRUCK":
                                    case "D - TRUCK TRACTOR":
                                        PLANTS_CODE_DB = "05";
                                        break;
                                    case "B2 - HEAVY SUV":
                                        PLANTS_CODE_DB = "09";
                                        break;
                                    default:
                                        break;
                                }
                            }
                            
                            // Default "98"
                            //  Used when an acceptable match against the above specifications is not possible
                            if(string.IsNullOrEmpty(PLANTS_CODE_DB))
                            {
                                PLANTS_CODE_DB = "98";
                            }

                            // Depreciation method
                            string PLANTS_METHOD_CD = GetMethod(DEPR_METHOD, ref PLANTS_CODE_DB);

                            // Convention (expected)
                            string EOY_CONVENTION_CD = GetConvention(TAX_CONVENTION);

                            // Only CLASS, METH and CONV are supported here. METHST and CONVST,
                            // which ASSET accepts, log a warning and return an empty string in
                            // this branch.
                            switch (componentParts[1])
                            {
                                case "CLASS":
                                    return PLANTS_CODE_DB;
                                case "METH":
                                    return PLANTS_METHOD_CD;
                                case "CONV":
                                    return EOY_CONVENTION_CD;
                                default:
                                    Log.WarnFormat("Compute: Subformula parameter '{0}' does not exist. Specified formula: {1}", componentParts[1], formula);
                                    return "";
                            }
                        }
                        else
                        {
                            Log.WarnFormat("Compute: Formula '{0}' requires additional second parameter for return value", formula);
                            return "";
                        }
                    }
                #endregion
            }
            // Reached for any first part that matches no case, an empty formula included.
            Log.WarnFormat("Compute: Formula '{0}' does not exist. Specified formula: {1}", componentParts[0], formula);
            return "";
        }

        /// <summary>
        /// Maps a source method code to the target code: 200DB to 200, 150DB to 150, SL to S/L and
        /// PRE to ACR. Matching is exact and case-sensitive. Any other value returns an empty
        /// string and, unless this is a state lookup with a blank method, sets classOut to 98,
        /// overriding the class the caller chose.
        /// </summary>
        private string GetMethod(String meth, ref String classOut, bool isState=false)
        {
            // Depreciation Method
            switch (meth)
            {
                case "200DB":                    
                    return "200";
                case "150DB":
                    return "150";
                case "SL":
                    return "S/L";
                case "PRE":
                    return "ACR";
            }
            // classOut is changed only when the method is unrecognized. The recognized cases
            // return before this point.
            if (!isState || !string.IsNullOrWhiteSpace(meth))
            {
                classOut = "98";
            }
            return string.Empty;
        }

		/// <summary>
		/// Passes HY, MQ and MM through unchanged and returns an empty string for any other value,
		/// lowercase forms included. Unlike GetMethod, it never changes the class.
		/// </summary>
		private string GetConvention(string conv)
        {
            // Convention 
            switch (conv)
            {
                case "HY":
                    return "HY";
				case "MQ":
                    return "MQ";
                case "MM":
                    return "MM";
            }
            return string.Empty;
        }
        #endregion

        #endregion
    }
}
