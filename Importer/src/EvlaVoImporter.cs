/*
 * Loads client tax returns through a TSTaxLoader23 into a per-instance TSTaxClients list. For one
 * requested client, it produces a normalized XmlDocument plus lookup dictionaries wrapped in an
 * ImportReturn. The constructors read the DebugEvlaVo setting into a static flag and call
 * Initialize, which runs Load once per selected system type. Load tries up to three folder
 * candidates and keeps only clients of the requested system that have an ID. GetReturn serializes
 * the matching client to XML and rewrites it in fixed passes, in this order: record cleanup,
 * individual-only and business-only renames, link-id maps, depreciation figures, statement tables,
 * TAXTYPE stamping and name and identifier maps. Those passes share the static maps and use
 * BuildActivity for activity codes, while Compute evaluates named formulas such as ASSET.CLASS or
 * STATESPECIAL on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

using log4net;
using System.Configuration;
using ConverterUtil;
using TSTaxView23;


namespace Importer
{
    /// <summary>
    /// Importer class supports IImporter interface, implements functioning methods to import
    ///     EvlaVo productFolder data
    /// </summary>
    public class EvlaVoImporter : IImporter
    {
        /// <summary>
        /// Static, so once an instance turns it on it stays on for the whole process.
        /// </summary>
        static bool debugEvlaVo = false; //global flag for debugging

        //XML tag / attribute constants for EVLAVO
        private TSTaxView23.TSTaxLoader23 Loader;
        /// <summary>
        /// Holds the returns kept by every Load call since the last Initialize, in load order.
        /// Initialized tests only that this is non-null. Initialize assigns a fresh empty list
        /// before loading, so calling Initialize again discards the returns gathered earlier
        /// instead of merging with them.
        /// </summary>
        private TSTaxView23.TSTaxClients Clients;

        /// <summary>
        /// Name given to the second and later copies of a record whose inner XML hashes the same as
        /// an earlier one. Records still named this way are removed outside debug mode and are
        /// skipped when the link-id maps are built.
        /// </summary>
        private const string TS_DUPLICATE_RECORD = "ZZZ_DUPLICATE";

        /// <summary>
        /// Attribute that carries the activity code. The link-id passes write it only when it is
        /// absent or still holds the business default. The depreciation pass renames any DEPR
        /// record that still lacks it.
        /// </summary>
        const string TS_ACTIVITY_ATTR = "Activity";
        /// <summary>
        /// BuildActivity returns this for business forms with no specific code, then appends the
        /// padded instance, e.g. instance 3 gives "1 ACT999 003". The second link pass uses
        /// StartsWith on this exact text, trailing space included, to decide that an Activity may
        /// be replaced.
        /// </summary>
        const string TS_ACTIVITY_BUSINESS_DEFAULT = "1 ACT999 ";
        /// <summary>
        /// Target fields of the address pass for the forms in ForeignAddressUpdates. City collects
        /// the foreign parts, state and zip are overwritten, and domestic records copy us_city,
        /// us_state and us_zip into the same three fields.
        /// </summary>
        const string TS_CITY = "XL_CITY";
        const string TS_STATE = "XL_STATE";
        const string TS_ZIP = "XL_ZIP";

        //
        //  Static members
        //

        private static log4net.ILog Log = log4net.LogManager.GetLogger("Importer");

        /// <summary>
        /// Flag for extended debugging
        /// </summary>
        public static bool isDebug() { return debugEvlaVo; }
        /// <summary>
        /// Assigned at the end of GetReturn to the object just returned. That object is null when
        /// the ImportReturn constructor throws. The earlier null returns (not initialized, ID not
        /// found, XML errors) leave the previous value in place.
        /// </summary>
        public ImportReturn currentReturn { get; set; }

        /// <summary>
        /// Compared against the record NAME after upper-casing and FormRenames, using exact,
        /// case-sensitive LINQ Contains. A name such as "F1065-DISPOSED" does not match, but that
        /// rename happens in a later pass.
        /// </summary>
        static readonly string[] ForeignAddressUpdates = new string[] { "F1065", "F1041", "F1120S" };

        /// <summary>
        /// Keys are matched against the upper-cased record name. Example: a record named "corp_l"
        /// becomes CORP_L, then BALANCESHEET, with OLDNAME="CORP_L". The WORKSHEET targets are what
        /// the business worksheet pass later selects on.
        /// </summary>
        private readonly Dictionary<string, string> FormRenames = new Dictionary<string, string>
        {
            {"CORP_L", "BALANCESHEET"},
            {"SCORP_L", "BALANCESHEET"},
            {"PART_L", "BALANCESHEET"},
            {"CORP_L2", "BALANCESHEET2"},
            {"SCORP_L2", "BALANCESHEET2"},
            {"PART_L2", "BALANCESHEET2"},
            {"CORP_WKS", "WORKSHEET"},
            {"SCRP_WKS", "WORKSHEET"},
            {"PART_WKS", "WORKSHEET"},
            {"CORP_A", "COGS"},
            {"SCORP_A", "COGS"},
            {"PART_A", "COGS"},

        };

        /// <summary>
        /// Starts null and is created empty by the first Initialize in the process. No code in this
        /// class adds entries to it. GetReturn copies its entries into a per-return outer
        /// dictionary, but the inner dictionaries are the same objects, not copies.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> _StaticMaps = null;

        #region Constructors

        /// <summary>
        /// Setting DebugEvlaVo in app config turns on debug mode for every instance, because the
        /// flag is static. Debug mode also keeps duplicate records in the output.
        /// </summary>
        public EvlaVoImporter(string productFolder)
        {
            //check for global debug flag set in app.config
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugEvlaVo"])
                && (ConfigurationManager.AppSettings["DebugEvlaVo"].ToLower() == "true"))
            {
                // The setting is compared after ToLower, so "True" and "TRUE" both enable debug
                // mode. A missing or empty setting, or any other text such as "1" or "yes", leaves
                // the flag at whatever value it already has.
                debugEvlaVo = true;
            }

            // The one-argument Initialize passes ProductTypes.Individual, so an importer built
            // with this constructor never loads corporation, S corporation or partnership returns.
            Initialize(productFolder);
        }

        /// <summary>
        /// Differs from the first constructor only in passing the product type through. Individual
        /// and Business are tested as separate flags, so a combined value loads all four system
        /// types into one client list.
        /// </summary>
        public EvlaVoImporter(string productFolder, ConverterUtil.ProductTypes type)
        {
            //check for global debug flag set in app.config
            if (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugEvlaVo"])
                && (ConfigurationManager.AppSettings["DebugEvlaVo"].ToLower() == "true"))
            {
                debugEvlaVo = true;
            }

            // Any exception from Load reaches the caller as the wrapped "Unable to load data"
            // exception, so no instance is returned. The static debug flag may already have been
            // switched on by then.
            Initialize(productFolder, type);
        }

        #endregion



        /// <summary>
        ///  Flag for whether this ImportInterfave has been Initialized.
        /// </summary>
        public bool Initialized { get { return Clients != null; } }

        /// <summary>
        /// Basic initialization, loads the client returns from the product folder
        /// </summary>
        public void Initialize(string productFolder)
        {
            // Kept as the default path for the one-argument constructor. It loads only Individual
            // returns from productFolder.
            Initialize(productFolder, ConverterUtil.ProductTypes.Individual);
        }
        /// <summary>
        /// Basic initialization, loads the client returns of the given product types from the product folder
        /// </summary>
        public void Initialize(string productFolder, ConverterUtil.ProductTypes type)
        {
            // The format arguments are indexed, so the message prints the type before the folder
            // even though the folder is passed first.
            Log.InfoFormat("EvlaVoImporter Initializing {1} with folder {0}", productFolder, type);

            // A new loader and a new empty client list are created on every call. Because
            // Initialized checks only Clients, the instance counts as initialized from this point
            // on, even if nothing loads afterwards.
            Loader = new TSTaxLoader23();
            Clients = new TSTaxClients();

            // Sums the number of clients each Load call kept. A type with neither the Individual
            // nor the Business flag set runs no loads, leaves total at 0 and leaves Clients empty
            // but non-null.
            int total = 0;
            // Product types are flags. Business loads corporation, S corporation and partnership
            // returns into the same client list.
            if ((type & ConverterUtil.ProductTypes.Individual) != 0)
            {
                total += Load(productFolder, modConstants.SysType.Individual);
            }
            if ((type & ConverterUtil.ProductTypes.Business) != 0)
            {
                // Each of the three business calls repeats the folder search from scratch.
                // Corporation, S corporation and partnership returns can therefore come from
                // different candidate folders.
                total += Load(productFolder, modConstants.SysType.Corporation);
                total += Load(productFolder, modConstants.SysType.SCorporation);
                total += Load(productFolder, modConstants.SysType.Partnership);

            }
            // In debug mode the summed Load counts and the list size are logged side by side.
            // Outside debug mode only the list size is logged.
            if (debugEvlaVo)
            {
                Log.DebugFormat("{0} returns loaded, {1} clients in Clients", total, Clients.Count);
            }
            else
            {
                Log.DebugFormat("Total of {0} clients loaded", Clients.Count);
            }
            // Static maps are shared by all instances and created once. Every return starts from a
            // copy of them.
            if (_StaticMaps == null)
            {
                // Created only when still null, so a second importer reuses the dictionary from
                // the first. Nothing here clears it between instances.
                _StaticMaps = new Dictionary<string, Dictionary<string, string>>();
            }

        }

        /// <summary>
        /// Load and append EvlaVo Clients from given data folder, keeps only returns of the given SysType
        /// </summary>
        /// <param name="productFolder">Path to EvlaVo application install folder</param>
        /// <param name="sysType">Individual, Corporation, SCorporation, Partnership</param>
        /// <returns>Number of returns loaded</returns>
        public int Load(string productFolder, modConstants.SysType sysType)
        {
            // The candidates are appended to productFolder as plain text, not combined with
            // Path.Combine. The second candidate is productFolder, a backslash, the TAX_YEAR_YY
            // text and "rcsd1".
            string[] patterns = { @"\Data", @"\" + ConverterUtil.Util.TAX_YEAR_YY + @"rcsd1" };
            // Holds the result of the latest attempt. Every fallback test below checks it for null
            // or zero count before trying the next folder.
            TSTaxClients tlist = null;

            // Updated before each fallback attempt, so the debug messages and the final count
            // message name the folder that was actually read.
            string fullpath = productFolder;
            int count = 0;
            try
            {
                if (debugEvlaVo)
                {
                    Log.DebugFormat("Attempting to load EvlaVo {1} from {0}", fullpath, sysType);
                }
                // The loader's own logging follows the importer's debug flag and is reset on every
                // Load call.
                Loader.Log = debugEvlaVo;
                // Loading tries the folder itself, then its Data subfolder, then the year-specific
                // folder, and stops at the first that yields returns.
                tlist = Loader.Load(fullpath, sysType);

                // A null result and an empty list are treated the same way: both move on to the
                // next candidate. The debug message reports which of the two happened.
                if ((tlist == null) || (tlist.Count == 0))
                {
                    if (debugEvlaVo)
                    {
                        Log.DebugFormat("No tax return files loaded from {0} ({1})!", fullpath, (tlist == null ? "null" : "zero"));
                    }

                    // Second attempt: the Data subfolder of productFolder.
                    fullpath = productFolder + patterns[0];
                    if (debugEvlaVo)
                    {
                        Log.DebugFormat("Attempting to load EvlaVo {1} from {0}", fullpath, sysType);
                    }

                    tlist = Loader.Load(fullpath, sysType);
                }

                if ((tlist == null) || (tlist.Count == 0))
                {
                    if (debugEvlaVo)
                    {
                        Log.DebugFormat("No tax return files loaded from {0} ({1})!", fullpath, (tlist == null ? "null" : "zero"));
                    }

                    // Third attempt: the year-specific folder built from TAX_YEAR_YY.
                    fullpath = productFolder + patterns[1];
                    if (debugEvlaVo)
                    {
                        Log.DebugFormat("Attempting to load EvlaVo {1} from {0}", fullpath, sysType);
                    }

                    tlist = Loader.Load(fullpath, sysType);
                }

                // If all three candidates yield nothing, Load logs a warning and returns 0 without
                // throwing, so Initialize continues with the next system type.
                if ((tlist == null) || (tlist.Count == 0))
                {
                    if (debugEvlaVo)
                    {
                        Log.DebugFormat("No tax return files loaded from {0} ({1})!", fullpath, (tlist == null ? "null" : "zero"));
                    }
                    // The warning names productFolder, not the last path tried. The debug message
                    // just above names the last path.
                    Log.WarnFormat("No tax return files loaded from {0}!", productFolder);
                    return 0;
                }
                Log.DebugFormat("EvlaVoImporter loaded {0} files from {1}", tlist.Count, fullpath, sysType);
            }
            catch (Exception ex)
            {
                // The try covers all three attempts. An exception in any attempt stops the search,
                // so a later candidate is not tried after an earlier one throws.
                Log.ErrorFormat("{0} caught loading {3} data: {1}\r\n{2}", ex.GetType().Name, ex.Message, ex, sysType);
                // Load failures are rethrown wrapped, so the constructor fails instead of leaving
                // a partial client list.
                throw new Exception("Unable to load data", ex);
            }

            if (Clients == null)
            {
                Clients = new TSTaxClients();
            }

            // Every client the loader returned is examined. Kept clients are appended without
            // checking for IDs already in Clients, so the same ID loaded under two systems appears
            // twice.
            foreach (TSTaxClient client in tlist)
            {
                if (debugEvlaVo)
                {
                    Log.DebugFormat("...Processing {3} Record:  ID {0}, BusinessName {1}, LastName {2}", client.ID,
                                    client.BusinessName, client.LastName, client.WhichSystem);
                }
                {
                    // Only clients of the requested system that have an ID are kept. The loader
                    // may return other systems.
                    if ((client.WhichSystem == sysType) && !String.IsNullOrEmpty(client.ID))
                    {
                        if (debugEvlaVo)
                        {
                            Log.DebugFormat("...Adding {3} Record:  ID {0}, BusinessName {1}, LastName {2}",
                            client.ID,
                                        client.BusinessName, client.LastName, client.WhichSystem);
                        }
                        // count is the number of clients added by this call. It is what Initialize
                        // adds to its total and what the final debug message reports.
                        count++;
                        Clients.Add(client);
                    }
                }
            }
            // The format prints the kept count, the folder that supplied the returns, and the
            // system type.
            Log.DebugFormat("EvlaVoImporter loaded {0} {2} files from {1}", count, fullpath, sysType);
            return count;

        }

        /// <summary>
        /// Return sorted list of Strings containing all ID values for returns.
        /// </summary>
        /// <returns>List of Strings</returns>
        public List<string> GetReturnList()
        {
            // Builds the list on each call from the current Clients. Later Load calls are
            // reflected the next time it is called.
            Log.Debug("EvlaVoImporter.GetReturnList");

            // Callers receive null, not an empty list, when Clients is null. An initialized
            // importer with no returns gives an empty list.
            if (!Initialized)
                return null;

            int counter = 0;


            List<string> returns = new List<string>();

            // Walks the list by index through Item. The order collected here is load order, and
            // the sort below replaces it.
            for (int index = 0; index < Clients.Count; index++)
            {
                TSTaxClient client = Clients.Item(index);

                // Returns with no ID are skipped. Load already excludes empty IDs, so this mainly
                // guards clients added elsewhere.
                if (client.ID == null)
                {
                    // The logged position is one-based, e.g. the first client is "1 of N".
                    Log.InfoFormat("Skipping empty return ({0} of {1})", index + 1, Clients.Count);
                    continue;
                }
                counter++;
                returns.Add(client.ID);
            }
            Log.Debug("EvlaVoImporter.GetReturnList sorting list");
            // List.Sort with no comparer uses the default culture-aware string comparison, not
            // numeric order. IDs "20" and "100" come out as "100", "20".
            returns.Sort();
            // counter always equals returns.Count, because both change together in the loop.
            Log.InfoFormat("{0} returns in the return list.", counter);

            return returns;
        }

        /// <summary>
        /// Return the post-processed return data for the given return ID
        /// </summary>
        public ImportReturn GetReturn(string returnID)
        {
            // GetReturn runs its passes in a fixed order. Later passes select on names produced by
            // earlier ones: WORKSHEET from FormRenames, SCH_BWKSINT from the type pass, and the
            // link maps used by statement flattening. Reordering the passes changes which records
            // each one sees.
            Log.DebugFormat("EvlaVoImporter.GetReturn: {0}", returnID);

            // Returns null before doing any work if Clients was never created. Every later failure
            // path also returns null, or returns the null left behind by a failed ImportReturn
            // constructor.
            if (!Initialized)
                return null;

            TSTaxClient client = null;
            ImportReturn ret = null;
            string taxpayerSSN, dataXML;
            // Both stamps use DateTime.Now. They feed only the debug performance messages, and
            // tsStep is reset before each timed pass.
            DateTime tsTotal = DateTime.Now; // total time

            DateTime tsStep = DateTime.Now;

            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn searching for return"); }

            // Search for Client by returnID
            foreach (TSTaxClient c in Clients)
            {
                // The first client with the matching ID wins. IDs repeated across systems are not
                // told apart.
                if (c.ID == returnID)
                {
                    client = c;
                    break;
                }
            }
            if (client == null)
            {
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn could not locate return ID={0}.  Returning null.", returnID);
                }
                return null;
            }

            // Corporation, S corporation and partnership all collapse to Business. prodType
            // chooses the BuildActivity table and is passed to ImportReturn.
            ConverterUtil.ProductTypes prodType = client.WhichSystem == modConstants.SysType.Individual
                                                      ? ConverterUtil.ProductTypes.Individual
                                                      : ConverterUtil.ProductTypes.Business;
            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn found client: ID={0} LName={1} TPName={2} SPName={3}", client.ID, client.LastName, client.TPFirstName, client.SPFirstName); }

            // For the return
            taxpayerSSN = client.ID;

            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn extracting XML data"); }

            // 
            // Extract XML data
            // 
            try
            {
                // An exception from ToXML ends the method with null. A null or empty result is
                // only logged here and fails later when the document is parsed.
                dataXML = client.ToXML();
                if (dataXML == null)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn: Data is null for return {0}", returnID);
                }
                else if (dataXML.IsEmpty())
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn: Data is empty for return {0}", returnID);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("{0} thrown reading XML Data from return {1}: {2}", ex.GetType().Name, taxpayerSSN, ex);
                // Returning here leaves currentReturn holding the previous return.
                return null;
            }

            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Loaded XML in {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }
            //
            // Preprocess file into XmlDocument
            //  (remove and rename some elements, lower-case attributes)
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing fields to lowercase"); }
            // A null or empty result skips lower-casing and then fails in LoadXml, which returns
            // null.
            if (!String.IsNullOrEmpty(dataXML))
            {
                dataXML = ConverterUtil.Util.LCaseFieldNames(dataXML);
            }
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Loaded XML and regex in {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }


            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn loading XMLDocument"); }

            // The parsed document is the single working copy. Every pass below edits it in place,
            // and it is the document handed to ImportReturn.
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(dataXML);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("{0} thrown loading XML data for {1}: {2}", ex.GetType().Name, taxpayerSSN, ex);
                return null;
            }
            // In debug mode this saves the document as parsed, before any pass runs. Comparing it
            // with the two "transformed" copies saved near the end shows what the passes changed.
            if (debugEvlaVo) { ConverterUtil.Util.SaveReturn("EvlaVoReturns", doc, returnID); }

            // Static maps are copied into a per-return dictionary so the per-return keys added
            // below do not accumulate in the shared static instance.
            Dictionary<string, Dictionary<string, string>> staticMaps = new Dictionary<string, Dictionary<string, string>>();
            // Each shared key is added to the per-return dictionary. A shared key named LINKFORM,
            // LINKINST, TSTIN, TORS, TSFNAME, TSLNAME, TSNAME or VAR would make a later Add throw,
            // since Add rejects duplicate keys.
            foreach (string key in _StaticMaps.Keys)
            {
                Log.DebugFormat("Adding static map: '{0}'", key);
                // Only the outer dictionary is new. The inner dictionary added here is the same
                // object held in _StaticMaps, so edits made to it through this return would show
                // up in later returns too.
                staticMaps.Add(key, _StaticMaps[key]);
            }
            XmlNodeList list = null;



            // The document element is expected to be TAXRETURN. Later queries either start from
            // root or use a "TAXRETURN/" prefix from doc, and both reach the same TAXFORM records.
            XmlElement root = (XmlElement)doc.SelectSingleNode("/TAXRETURN");

            if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Iterate through all nodes"); }
            tsStep = DateTime.Now;
            try
            {
                // Holds one hash for each distinct non-empty record seen so far. List.Contains is
                // a linear scan, so the duplicate check grows with the number of records.
                List<int> uniqueRecordcode = new List<int>();
                DateTime tsPart = DateTime.Now;
                TimeSpan emptyTime = TimeSpan.Zero,
                         dupeTime = TimeSpan.Zero,
                         caseTime = TimeSpan.Zero,
                         lowerTime = TimeSpan.Zero,
                         setupTime = TimeSpan.Zero;
                int childCount = 0, lowerAttrCount = 0;
                TimeSpan foreignTime = TimeSpan.Zero;
                // Only direct children of TAXRETURN that are elements are processed. Attributes
                // change during the loop, but no child is added or removed, so the enumeration is
                // not disturbed.
                foreach (XmlNode node in root.ChildNodes)
                {
                    if (node is XmlElement)
                    {

                        XmlElement taxform = ((XmlElement)node);

                        // Captured before any change. The upper-casing, 1040 and FormRenames steps
                        // below work from this variable and then write it back to NAME.
                        String originalFormOrWorksheet = taxform.GetAttribute("NAME");

                        if (debugEvlaVo)
                        {
                            Log.DebugFormat("Preprocessor: processing {0} record {1}",
                                            taxform.GetAttribute("NAME"), taxform.GetAttribute("INSTANCEMAJOR"));
                        }

                        // tsPart is restarted before each timed step. The TimeSpan totals only go
                        // to the debug performance log.
                        tsPart = DateTime.Now;
                        // Records with no fields are only renamed to BLANK_<name>. They skip
                        // dedupe, renaming and address handling.
                        if (taxform.GetFieldCount() == 0)
                        {
                            // The BLANK_ prefix keeps the original case, e.g. an empty record
                            // named "fees" becomes "BLANK_fees". It therefore matches none of the
                            // upper-case names that later passes select.
                            taxform.SetAttribute("NAME", "BLANK_" + originalFormOrWorksheet);
                        }
                        else
                        {
                            emptyTime += DateTime.Now - tsPart;
                            tsPart = DateTime.Now;
                            // Duplicate detection compares hash codes of the whole inner XML. Two
                            // different records that happen to collide would also be flagged as
                            // duplicates.
                            int hash = node.InnerXml.GetHashCode();
                            // duplicates
                            if (uniqueRecordcode.Contains(hash))
                            {
                                Log.DebugFormat("Duplicate processing - renaming duplicate {0} record",
                                                taxform.GetAttribute("NAME"));
                                // FORM keeps the record's name as it was in the source data. The
                                // removal pass logs this name when it deletes the duplicate.
                                taxform.SetAttribute("FORM", taxform.GetAttribute("NAME"));
                                taxform.SetAttribute("NAME", TS_DUPLICATE_RECORD);
                            }
                            else
                            {
                                // The first occurrence in document order is registered and keeps
                                // its name. Only later identical records get marked.
                                uniqueRecordcode.Add(hash);
                            }
                            dupeTime += DateTime.Now - tsPart;
                            tsPart = DateTime.Now;
                            // The upper-casing and 1040 steps below run for every non-empty
                            // record, including one just marked as a duplicate.
                            if (taxform.HasAttribute("NAME"))
                            {
                                // The upper-case check compares against the original NAME. The
                                // 1040 test below then sees the upper-cased value, and a leading
                                // underscore is added because a name starting with a digit would
                                // not work as an identifier downstream.
                                if (originalFormOrWorksheet != originalFormOrWorksheet.ToUpper())
                                {
                                    if (debugEvlaVo)
                                    {
                                        Log.DebugFormat("Name processing - renaming {0} record to {1}",
                                                        taxform.GetAttribute("NAME"), originalFormOrWorksheet.ToUpper());
                                    }

                                    originalFormOrWorksheet = originalFormOrWorksheet.ToUpper(); // rename
                                    taxform.SetAttribute("NAME", originalFormOrWorksheet);
                                }
                                // Compared after upper-casing, so only the exact name "1040" is
                                // changed. Names such as "F1040" or "1040X" are left alone.
                                if (originalFormOrWorksheet == "1040")
                                {
                                    if (debugEvlaVo)
                                    {
                                        Log.Debug("Name processing - renaming 1040 record to _1040");
                                    }
                                    originalFormOrWorksheet = "_1040"; // rename
                                    taxform.SetAttribute("NAME", originalFormOrWorksheet);
                                }
                            }
                            caseTime += DateTime.Now - tsPart;
                            tsPart = DateTime.Now;
                            //
                            // Lower-case all fields
                            tsPart = DateTime.Now;
                            // Only the record's direct FIELD children are visited. Nested elements
                            // deeper than one level keep their attributes as they are.
                            foreach (XmlNode fieldNode in taxform.ChildNodes)
                            {
                                if (fieldNode is XmlElement)
                                {
                                    XmlElement fieldElement = (XmlElement)fieldNode;
                                    // childCount and lowerAttrCount total over all records. They
                                    // appear only in the debug performance message as "changed X
                                    // of Y fields".
                                    childCount++;
                                    // Lower-case "name" attributes are copied to an upper-case
                                    // NAME. This is needed because the XPath queries in this
                                    // method match only @NAME.
                                    if (fieldElement.HasAttribute("name") && !fieldElement.HasAttribute("NAME"))
                                    {
                                        string lcname = fieldElement.GetAttribute("name");
                                        // The value is lower-cased as it is copied, e.g.
                                        // name="Link_ID" gives NAME="link_id". That is the
                                        // spelling used by every FIELD query in this method, such
                                        // as 'link_id', 'type' and 'desc'.
                                        fieldElement.SetAttribute("NAME", lcname.ToLower());
                                        lowerAttrCount++;
                                    }
                                }
                            }
                            lowerTime += DateTime.Now - tsPart;
                            tsPart = DateTime.Now;
                            //
                            // Set up meaningful attributes for many records
                            //
                            foreach (string nameattrstr in new string[] {"name", "desc", "provider", "activity", "payer", "d_desc", "bus_name", "first"} ) {
                                // Each listed field that exists is mirrored onto the record as an
                                // underscore attribute, e.g. a desc field becomes a _desc
                                // attribute. The field itself is left in place.
                                if (taxform.HasField( nameattrstr )) {
                                    taxform.SetAttribute("_" + nameattrstr, taxform.GetFieldData(nameattrstr));
                                }
                            }
                            setupTime += DateTime.Now - tsPart;

                            //
                            // Update form codes that aren't clear enough
                            if (FormRenames.ContainsKey(originalFormOrWorksheet))
                            {
                                // OLDNAME keeps the upper-cased source name, e.g. CORP_WKS. The
                                // variable is updated too, so the address check below sees
                                // WORKSHEET, not CORP_WKS.
                                taxform.SetAttribute("OLDNAME", originalFormOrWorksheet);
                                originalFormOrWorksheet = FormRenames[originalFormOrWorksheet];
                                taxform.SetAttribute("NAME", originalFormOrWorksheet);
                            }

                            tsPart = DateTime.Now;
                            //
                            // Process and update foreign addresses
                            if (taxform.HasAttribute("NAME"))
                            {
                                // Reads the final NAME after any rename. Records renamed to names
                                // outside ForeignAddressUpdates skip the address handling.
                                String taxFormAttr = taxform.GetAttribute("NAME");
                                // This runs after the rename, so it matches the final form name.
                                // City, state, postal code and country are all appended into
                                // XL_CITY, each followed by a space. State is set to "." and zip
                                // is cleared.
                                if (ForeignAddressUpdates.Contains(taxFormAttr))
                                {
                                    // One fa_ field is enough to treat the record as foreign, even
                                    // if the other three are absent. A record with none of them
                                    // takes the domestic branch.
                                    if (taxform.HasField("fa_city") || taxform.HasField("fa_state") || taxform.HasField("fa_post") || taxform.HasField("fa_ctry"))
                                    {
                                        Log.DebugFormat("Processing foreign address for record {0} inst {1}",
                                            taxform.GetAttribute("NAME"), taxform.GetAttribute("INSTANCEMAJOR"));
                                        if (taxform.HasField("fa_city"))
                                        {
                                            taxform.AppendFieldData(TS_CITY, taxform.GetFieldData("fa_city") + " ");
                                        }

                                        if (taxform.HasField("fa_state"))
                                        {
                                            taxform.AppendFieldData(TS_CITY, taxform.GetFieldData("fa_state") + " ");
                                        }

                                        if (taxform.HasField("fa_post"))
                                        {
                                            taxform.AppendFieldData(TS_CITY, taxform.GetFieldData("fa_post") + " ");
                                        }

                                        if (taxform.HasField("fa_ctry"))
                                        {
                                            taxform.AppendFieldData(TS_CITY, taxform.GetFieldData("fa_ctry") + " ");
                                        }

                                         // Both assignments run whenever any fa_ field exists, so
                                         // a foreign record always ends with XL_STATE "." and an
                                         // empty XL_ZIP, whatever those fields held before.
                                         taxform.SetFieldData(TS_STATE, ".");
                                         taxform.SetFieldData(TS_ZIP, "");
                                    }
                                    else
                                    {
                                        Log.DebugFormat("Processing domestic address for record {0} inst {1}",
                                            taxform.GetAttribute("NAME"), taxform.GetAttribute("INSTANCEMAJOR"));
                                        // Domestic addresses copy the US fields directly. A
                                        // missing field yields whatever GetFieldData returns for
                                        // an absent name.
                                        taxform.SetFieldData(TS_CITY, taxform.GetFieldData("us_city"));
                                        taxform.SetFieldData(TS_STATE, taxform.GetFieldData("us_state"));
                                        taxform.SetFieldData(TS_ZIP, taxform.GetFieldData("us_zip"));
                                    }
                                }
                            }
                            // The address step is timed as "Process foreign addresses" even when
                            // the record took the domestic branch.
                            foreignTime += DateTime.Now - tsPart;
                        }
                    }
                }
                // The timing messages below are logged only in debug mode and only when the record
                // loop finished without throwing.
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Iterate through all nodes: {0}: {1} seconds", "Dump Empty Records", emptyTime.TotalSeconds);
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Iterate through all nodes: {0}: {1} seconds", "Process Duplicate Records", dupeTime.TotalSeconds);
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Iterate through all nodes: {0}: {1} seconds", "Uppercase Name", caseTime.TotalSeconds);
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Iterate through all nodes: {0}: {1} seconds changed {2} of {3} fields", "Lowercase name", lowerTime.TotalSeconds, lowerAttrCount, childCount);
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Iterate through all nodes: {0}: {1} seconds", "Set up name/description fields", setupTime.TotalSeconds);
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Iterate through all nodes: {0}: {1} seconds", "Process foreign addresses", foreignTime.TotalSeconds);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the per-record pass is only logged at debug level. Processing
                // then continues with a partially normalized document.
                Log.DebugFormat("{0} thrown in duplicate processing:\r\n{1}", ex.GetType().Name, ex);
            }
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Iterate through all nodes: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }

            //
            // Remove Duplicates
            //
            tsStep = DateTime.Now;
            // Duplicates are kept in debug mode so they can be inspected in saved output. They
            // still stay out of the link maps.
            if (!debugEvlaVo)
            {
                // The query runs on the document as it stands after the record loop. Only records
                // whose NAME is still the marker are selected, and each one is then removed from
                // TAXRETURN.
                list = root.SelectNodes("TAXFORM [ @NAME='ZZZ_DUPLICATE']");
                foreach (XmlNode node in list)
                {
                    if (node is XmlElement)
                    {
                        XmlElement taxform = ((XmlElement)node);
                        Log.DebugFormat("Removing duplicate form {0} inst {1}", taxform.GetAttribute("FORM"),
                                        taxform.GetAttribute("INSTANCEMAJOR"));
                        // Removing the records here keeps them out of the fee, Schedule, link-map
                        // and statement passes below, since all of those select from the document
                        // again.
                        root.RemoveChild(taxform);
                    }
                }
            }
            tsStep = DateTime.Now;
            //
            //  Fixup FEES worksheets
            //      <TAXFORM name="fees">
            //          <FIELD name="frm" data="f1040"/>
            //
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Fixing up fee record id"); }
            // FEES matches because the record loop upper-cased "fees". Fee records that had no
            // fields were renamed BLANK_fees and are not selected.
            list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='FEES']");
            // The cast in the foreach holds because this path returns only TAXFORM elements.
            foreach (XmlElement feeElement in list)
            {
                XmlElement frmElement = (XmlElement)feeElement.SelectSingleNode("FIELD [ @NAME='frm']");
                if (frmElement != null)
                {
                    if (frmElement.HasAttribute("DATA"))
                    {
                        // FORM takes the frm value as given, e.g. "f1040", without upper-casing. A
                        // frm field with no DATA attribute leaves FORM unchanged.
                        feeElement.SetAttribute("FORM", frmElement.GetAttribute("DATA"));
                    }
                }
            }

            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Fixing up fee record id: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }

            //  Disambiguate non-dependents
            if (client.WhichSystem == modConstants.SysType.Individual)
            {
                tsStep = DateTime.Now;

                if (debugEvlaVo) {Log.Debug("EvlaVoImporter: Flag non dependents");}
                // DEP_CHIL is the upper-cased record name from the first loop. Records with
                // non_dep "x" (lower case) or any other value stay DEP_CHIL.
                list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='DEP_CHIL']");

                for (int i = 0; i < list.Count; i++)
                {
                    XmlElement dependent = (XmlElement)list[i];
                    XmlElement ndependentFlagElement = (XmlElement)dependent.SelectSingleNode("FIELD [ @NAME='non_dep']");
                    if (ndependentFlagElement != null)
                    {
                        // A non_dep field with no DATA attribute also leaves the record named
                        // DEP_CHIL.
                        if (ndependentFlagElement.HasAttribute("DATA"))
                        {
                            // Only an exact "X" marks a non-dependent. Such records get a separate
                            // name so they are not mapped as dependents.
                            if (ndependentFlagElement.GetAttribute("DATA") == "X")
                            {
                                if (debugEvlaVo)
                                {
                                    // Unlike the FormRenames step, which always writes OLDNAME,
                                    // this pass records the old name only in debug mode.
                                    dependent.SetAttribute("OLDNAME", dependent.GetAttribute("NAME"));
                                }
                                dependent.SetAttribute("NAME", "NONDEP_CHIL");
                            }
                        }
                    }
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flag non dependents: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
                }

                tsStep = DateTime.Now;

                //
                //  Fixup Schedule B records to reflect Interest/Dividend information
                //  SCH_BWKS is the base record, renamed depending on Type:
                //      SCH_BWKSINT for interest          SCH_BWKSDIV for dividends
                //  Interest records are then tagged with GENERAL,NOMINEE,ACCRUED,OID,ABP flags if those
                //       statements are contained with the BWKS record
                //
                //      <FIELD name="int_inc" data="5">General info
                //      <FIELD name="nominee" data="0">Total f/m Box 1 of 1099-INT Forms
                //      <FIELD name="acc_int" data="0">Total Taxable Accrued Interest
                //      <FIELD name="oid" data="0">Total OID that has not been Reported
                //      <FIELD name="abp" data="0">Excludable Interest on Series EE & I US Bonds

                if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Flag Schedule B worksheets"); }
                // Selects only records named exactly SCH_BWKS. The type field decides the new
                // name.
                list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='SCH_BWKS']");

                foreach (XmlElement iworksheet in list)
                {
                    // Records with an empty or missing type keep the name SCH_BWKS, so the
                    // interest pass below never sees them.
                    string iType = iworksheet.GetFieldData("type");

                    if (!String.IsNullOrEmpty(iType))
                    {
                        // The checks are independent and run in order, so a later match overwrites
                        // an earlier one. "SF" is already caught by none of the prefixes and is
                        // made interest here.
                        if (iType.StartsWith("I"))
                        {
                            // Traced cases: "INT" becomes SCH_BWKSINT, "DIV" becomes SCH_BWKSDIV,
                            // "SF" becomes SCH_BWKSINT, and "X" stays SCH_BWKS. The prefix tests
                            // are case-sensitive, so "int" stays SCH_BWKS.
                            iworksheet.SetAttribute("NAME", "SCH_BWKSINT");
                        }
                        if (iType.StartsWith("D"))
                        {
                            iworksheet.SetAttribute("NAME", "SCH_BWKSDIV");
                        }
                        if (iType == "SF")
                        {
                            iworksheet.SetAttribute("NAME", "SCH_BWKSINT");
                        }
                    }
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flag Schedule B worksheets: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
                }

                tsStep = DateTime.Now;
                if (debugEvlaVo) {Log.Debug("EvlaVoImporter: Flag Schedule B interest records");}
                // This query picks up the records renamed by the previous loop, SF ones included.
                // That is why the SF rename to SCH_BWKSINT_SFM has to come after the flags are
                // set.
                list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='SCH_BWKSINT']");

                foreach (XmlElement iworksheet in list)
                {
                    XmlElement gflagElement = (XmlElement)iworksheet.SelectSingleNode("FIELD [ @NAME='int_inc']");
                    // A flag is set when the field has DATA that is not exactly "0". Empty DATA or
                    // "0.00" therefore counts as nonzero and sets the flag, e.g. int_inc "5" gives
                    // GENERAL="T".
                    if ((gflagElement != null) && (gflagElement.HasAttribute("DATA")) && (gflagElement.GetAttribute("DATA") != "0"))
                    {
                        iworksheet.SetAttribute("GENERAL", "T");
                    }
                    XmlElement nflagElement = (XmlElement)iworksheet.SelectSingleNode("FIELD [ @NAME='nominee']");
                    if ((nflagElement != null) && (nflagElement.HasAttribute("DATA")) && (nflagElement.GetAttribute("DATA") != "0"))
                    {
                        iworksheet.SetAttribute("NOMINEE", "T");
                    }
                    XmlElement aflagElement = (XmlElement)iworksheet.SelectSingleNode("FIELD [ @NAME='acc_int']");
                    if ((aflagElement != null) && (aflagElement.HasAttribute("DATA")) && (aflagElement.GetAttribute("DATA") != "0"))
                    {
                        iworksheet.SetAttribute("ACCRUED", "T");
                    }
                    XmlElement oflagElement = (XmlElement)iworksheet.SelectSingleNode("FIELD [ @NAME='oid']");
                    if ((oflagElement != null) && (oflagElement.HasAttribute("DATA")) && (oflagElement.GetAttribute("DATA") != "0"))
                    {
                        iworksheet.SetAttribute("OID", "T");
                    }
                    XmlElement abflagElement = (XmlElement)iworksheet.SelectSingleNode("FIELD [ @NAME='abp']");
                    if ((abflagElement != null) && (abflagElement.HasAttribute("DATA")) && (abflagElement.GetAttribute("DATA") != "0"))
                    {
                        iworksheet.SetAttribute("ABP", "T");
                    }
                    XmlElement typeflagElement = (XmlElement)iworksheet.SelectSingleNode("FIELD [ @NAME='type']");
                    if ((typeflagElement != null) && (typeflagElement.HasAttribute("DATA")))
                    {
                        // IntType copies the raw type text, e.g. "I", "INT" or "SF". The record
                        // name alone does not keep this detail.
                        iworksheet.SetAttribute("IntType", typeflagElement.GetAttribute("DATA"));
                        // SF interest worksheets get their own name after the flags are set. This
                        // rename has to follow the SCH_BWKSINT query, since it removes them from
                        // that name.
                        if (typeflagElement.GetAttribute("DATA") == "SF")
                        {
                            if (debugEvlaVo) { iworksheet.SetAttribute("OLDNAME", iworksheet.GetAttribute("NAME")); }
                            // After this rename the record no longer matches SCH_BWKSINT, but the
                            // flags and IntType set above stay on it.
                            iworksheet.SetAttribute("NAME", "SCH_BWKSINT_SFM");
                        }
                    }
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flag Schedule B interest records: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
                }

                tsStep = DateTime.Now;
                if (debugEvlaVo) {Log.Debug("EvlaVoImporter: Flag short/long term schedule D");}
                // Schedule D worksheets without a d_term_flg field, or with one that has no DATA,
                // keep the name SCH_DWKS.
                list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='SCH_DWKS']");

                for (int i = 0; i < list.Count; i++)
                {
                    XmlElement dworksheet = (XmlElement)list[i];
                    // Example: d_term_flg "s" gives SCH_DWKS_S, and "L" gives SCH_DWKS_L.
                    XmlElement typeflagElement = (XmlElement)dworksheet.SelectSingleNode("FIELD [ @NAME='d_term_flg']");
                    if ((typeflagElement != null) && (typeflagElement.HasAttribute("DATA")))
                    {
                        if (debugEvlaVo) { dworksheet.SetAttribute("OLDNAME", dworksheet.GetAttribute("NAME")); }
                        // The term flag becomes part of the name, upper-cased. An empty flag gives
                        // "SCH_DWKS_".
                        dworksheet.SetAttribute("NAME", "SCH_DWKS_" + typeflagElement.GetAttribute("DATA").ToUpper());
                    }
                }

                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flag schedule D worksheets: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
                }
                //
                //  Fixup Schedule E records: non-rental records are renamed SCH_EWKS_<e_type>,
                //  rental records are numbered with FORM_OCCUR


                //
                // Flag records in Sch E
                //
                tsStep = DateTime.Now;
                if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Sched E: Flag Schedule E records"); }
                // Selects the individual Schedule E worksheets in document order. That order fixes
                // the rental numbering below.
                list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='SCH_EWKS']");
                // Counts only rental records. Example: e_type values R, empty and F, in that
                // order, give FORM_OCCUR 1 and 2 to the first two, and the third is renamed
                // SCH_EWKS_F.
                int formOcurrance = 0;
                {
                    formOcurrance = 0;
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Sched E: Processing {0} records", list.Count); }
                    foreach (XmlElement worksheet in list)
                    {
                        string type = worksheet.GetFieldData("e_type");
                        // A missing or empty e_type is treated as rental and numbered. Only
                        // non-rental types are renamed with the type suffix.
                        if (!String.IsNullOrEmpty(type) && type != "R")
                        {
                            // Renamed records no longer match SCH_EWKS in later passes.
                            // BuildActivity maps only the plain SCH_EWKS name, so link-map
                            // activity is derived only for rental records.
                            worksheet.SetAttribute("NAME", "SCH_EWKS_" + type);
                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Sched E: Non-rental: Renamed record to {0}", worksheet.GetAttribute("NAME")); }
                        }
                        else
                        {
                            // Incremented before use, so the first rental gets 1. The link-map
                            // pass prefers this value over INSTANCEMAJOR.
                            formOcurrance++;
                            // The rental ordinal counts only rental records, in document order,
                            // starting at 1.
                            worksheet.SetAttribute("FORM_OCCUR", formOcurrance); // form
                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Sched E: Rental: Set FORM_OCCUR to {0}", worksheet.GetAttribute("FORM_OCCUR")); }

                        }
                    }
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Sched E: Processed {0} records, {1} Rentals", list.Count, formOcurrance); }
                }

                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flag Schedule E worksheets: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
                }

                //
                //  Tag F1065, F1120S records if they are marked as disposed, make a new record name 
                //
                tsStep = DateTime.Now;
                // Only F1065 and F1120S are checked for the disposed flag. Each is queried
                // separately, by exact upper-case name.
                List<string> forms = new List<string>();
                forms.Add("F1065");
                forms.Add("F1120S");

                foreach (string formName in forms)
                {
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Flag disposed forms: {0}", formName); }
                    // The form name is inserted directly into the XPath text. This is only safe
                    // from quoting problems because the two names are fixed literals without
                    // quotes.
                    list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='" + formName + "']");

                    foreach (XmlElement form in list)
                    {
                        XmlElement disposedElement = (XmlElement)form.SelectSingleNode("FIELD [ @NAME='disposed']");
                        if (disposedElement != null)
                        {
                            if (disposedElement.HasAttribute("DATA"))
                            {
                                // The disposed comparison ignores case, so "y" and "Y" both mark
                                // the form as disposed.
                                if (disposedElement.GetAttribute("DATA").ToUpper() == "Y")
                                {
                                    if (debugEvlaVo) { form.SetAttribute("OLDNAME", form.GetAttribute("NAME")); }
                                    // Example: an F1065 record with disposed "y" becomes
                                    // F1065-DISPOSED. Any value other than y or Y leaves the name
                                    // unchanged.
                                    form.SetAttribute("NAME", formName + "-DISPOSED");
                                }
                            }
                        }
                    }
                }
                if (debugEvlaVo)
                {
                    Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flag disposed forms: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
                }


            }
            // Business-only passes: CORPS copy, calendar-year date handling, worksheet renames, M3
            // worksheets. The later Schedule E and 8825 block checks the same condition.
            if (client.WhichSystem != modConstants.SysType.Individual)
            {

                // Corp
                String[] crpFields = new String[] { "dba", "date_inc", "title", "off_first", "off_last" };

                // A return without a CORPS record skips the preparer copy entirely, whichever
                // source forms exist.
                XmlElement crpForm = root.GetForm("CORPS");
                // Corp area
                if (crpForm != null)
                {
                    // Copy the preparer data onto the CORPS form
                    XmlElement sourceForm = null;
                    // The preparer source is taken from the first of F1120, F1120SC or F1065P that
                    // exists.
                    if (sourceForm == null)
                    { sourceForm = root.GetForm("F1120"); }
                    // Each fallback runs only if the previous lookup found nothing, so F1120 wins
                    // over F1120SC, and F1120SC wins over F1065P.
                    if (sourceForm == null)
                    { sourceForm = root.GetForm("F1120SC"); }
                    if (sourceForm == null)
                    { sourceForm = root.GetForm("F1065P"); }

                        // With none of the three source forms present, CORPS keeps the values it
                        // already had.
                        if (sourceForm != null)
                    {
                        // A field missing on the source form is skipped, so CORPS keeps its own
                        // value for that field rather than being cleared.
                        foreach (String fld in crpFields)
                        {
                            String src_name = fld;
                            string tgt_name = fld;
                            // An entry written as "src|tgt" copies between different field names.
                            // The current list uses the same name on both sides.
                            if (fld.Contains("|")) {
                                src_name = fld.Split('|')[0];
                                tgt_name = fld.Split('|')[1];
                            }
                            {
                                if (sourceForm.HasField(src_name))
                                {
                                    // Example of the "src|tgt" form: an entry "title|off_title"
                                    // would copy the source title into off_title on CORPS.
                                    crpForm.SetFieldData(tgt_name, sourceForm.GetFieldData(src_name));
                                }
                            }
                        }
                    }
                }

                //
                //  Replace 12/31 dates in business forms
                //    F1120 F1120SC F1065P
                //

                XmlElement f1120Form = doc.GetForm("F1120");
                // Applied to each of the three forms independently. A return holding both F1120
                // and F1065P can have one renamed and the other kept.
                if (f1120Form != null)
                {
                    // An end date parsing to December 31 of any year triggers the rename. Both
                    // fields are renamed together, even if beg_date is missing.
                    string endDate = f1120Form.GetFieldData("end_date");
                    DateTime endDateDt;
                    // Calendar-year returns, ending on 12/31, have their date fields renamed with
                    // a _DNC suffix so they are not carried over. Fiscal-year dates are kept.
                    if ((!String.IsNullOrWhiteSpace(endDate)) && (DateTime.TryParse(endDate, out endDateDt)) && (endDateDt.Month == 12) && (endDateDt.Day == 31))
                    {
                        // DateTime.TryParse follows the current culture, so which date texts are
                        // accepted depends on the machine's regional settings.
                        f1120Form.RenameField("end_date", "end_date_DNC");
                        f1120Form.RenameField("beg_date", "beg_date_DNC");
                    } 
                }
                // Same calendar-year rule as F1120, applied to F1120SC.
                XmlElement f1120SCForm = doc.GetForm("F1120SC");
                if (f1120SCForm != null)
                {
                    string endDate = f1120SCForm.GetFieldData("end_date");
                    DateTime endDateDt;
                    if ((!String.IsNullOrWhiteSpace(endDate)) && (DateTime.TryParse(endDate, out endDateDt)) && (endDateDt.Month == 12) && (endDateDt.Day == 31))
                    {
                        f1120SCForm.RenameField("end_date", "end_date_DNC");
                        f1120SCForm.RenameField("beg_date", "beg_date_DNC");
                    }
                }
                // Same calendar-year rule, applied to F1065P.
                XmlElement f1065Form = doc.GetForm("F1065P");
                if (f1065Form != null)
                {
                    string endDate = f1065Form.GetFieldData("end_date");
                    DateTime endDateDt;
                    if ((!String.IsNullOrWhiteSpace(endDate)) && (DateTime.TryParse(endDate, out endDateDt)) && (endDateDt.Month == 12) && (endDateDt.Day == 31))
                    {
                        f1065Form.RenameField("end_date", "end_date_DNC");
                        f1065Form.RenameField("beg_date", "beg_date_DNC");
                    } 
                }


                //
                // Build business worksheets
                // Schedule L (1120) records required
                // Balance sheet report structures for 1120, 1120S, 1065
                //
                if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing business worksheets"); }
                // Starts the timing window for the worksheet and M3 renames that follow.
                tsStep = DateTime.Now;
                {
                    // Balance Sheet statements
                    int assetCount = 0, liabCount = 0;
                    {
                        // Each counter runs per category across all WORKSHEET records of the
                        // return, and its current value becomes the record's INSTANCEMAJOR.
                        assetCount = 0;
                        liabCount = 0;
                        // Category counters for equity, Schedule M and Schedule K. Like the asset
                        // and liability counters, they start at zero for every return.
                        int equCount = 0;
                        int incCount = 0, decCount = 0, income = 0, deduct = 0;
                        int certCount = 0, indEstCount = 0, otherAmountCount = 0, rentalOtherCount = 0;
                        //Balance Sheet
                        list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='WORKSHEET' ]");

                        // The count logged is the number of WORKSHEET records, i.e. the CORP_WKS,
                        // SCRP_WKS and PART_WKS records renamed earlier.
                        if (debugEvlaVo)
                        {
                            Log.DebugFormat("EvlaVoImporter.GetReturn: Processing {0} worksheets", list.Count);
                        }

                        {
                            // The form field is compared case-sensitively, so a form value of "l"
                            // or "m" falls through to the unknown branch and keeps NAME WORKSHEET.
                            foreach (XmlElement stmt in list)
                            {
                                //
                                // Renaming Schedule{L,M,K} Worksheets into:
                                // Balance Sheet: BALANCESHEET_ASSET, BALANCESHEET_LIAB, BALANCESHEET_EQU
                                // Reconcillation: M_INCREASE, M_DECREASE, M_INCOME, M_DEDUCTION
                                // Schedule K: K_CERT_ENT, K_IND_ESTATE, K_OTH_AMT, K_OTH_RENT

                                string sFormType = stmt.GetFieldData("form");
                                // The counters run per category across all worksheets. They become
                                // INSTANCEMAJOR values 1..n within each new name.
                                if (sFormType == "L")
                                {
                                    if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing Schedule L worksheet..."); }
                                    string cntAtt = stmt.GetFieldData("cnt");
                                    // Example: cnt values OC, CL, OA in document order give
                                    // BALANCESHEET_ASSET 1, BALANCESHEET_LIAB 1 and
                                    // BALANCESHEET_ASSET 2. An unknown cnt keeps NAME WORKSHEET
                                    // and its original INSTANCEMAJOR.
                                    switch (cntAtt)
                                    {
                                        case "OC":
                                        case "OI":
                                        case "OA":
                                            // Asset 
                                            assetCount++;

                                            stmt.SetAttribute("NAME", "BALANCESHEET_ASSET"); // tell processor to do 'balance sheet' processing
                                            // Replacing INSTANCEMAJOR means the link maps built
                                            // later record this new number, not the source
                                            // instance, for any link_id on these worksheets.
                                            stmt.SetAttribute("INSTANCEMAJOR", assetCount);
                                            break;

                                        case "CL":
                                        case "OL":
                                            liabCount++;
                                            stmt.SetAttribute("NAME", "BALANCESHEET_LIAB"); // tell processor to do 'balance sheet' processing
                                            stmt.SetAttribute("INSTANCEMAJOR", liabCount);
                                            break;

                                        case "SE":
                                            equCount++;
                                            stmt.SetAttribute("NAME", "BALANCESHEET_EQU"); // tell processor to do 'balance sheet' processing
                                            stmt.SetAttribute("INSTANCEMAJOR", equCount);

                                            break;

                                        default:
                                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn: Processing unknown schedule L worksheet: cnt {0}", stmt.GetFieldData("cnt")); }
                                            break;
                                    }
                                }
                                else if (sFormType == "M")
                                {
                                    if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing Schedule M worksheet..."); }
                                    string cntAtt = stmt.GetFieldData("cnt");
                                    switch (cntAtt)
                                    {
                                        // The same cnt code can mean different things per
                                        // schedule. OI here gives M_INCREASE, while under form L
                                        // it gives an asset row.
                                        case "OI":
                                            incCount++;
                                            stmt.SetAttribute("NAME", "M_INCREASE");
                                            stmt.SetAttribute("INSTANCEMAJOR", incCount); // tell processor to do 'recon' processing
                                            break;

                                        case "OD":
                                            decCount++;
                                            stmt.SetAttribute("NAME", "M_DECREASE");
                                            stmt.SetAttribute("INSTANCEMAJOR", decCount); // tell processor to do 'recon' processing
                                            break;

                                        case "IN":
                                            income++;
                                            stmt.SetAttribute("NAME", "M_INCOME");
                                            stmt.SetAttribute("INSTANCEMAJOR", income); // tell processor to do 'recon' processing
                                            break;

                                        case "DK":
                                            deduct++;
                                            stmt.SetAttribute("NAME", "M_DEDUCTION");
                                            stmt.SetAttribute("INSTANCEMAJOR", deduct); // tell processor to do 'recon' processing
                                            break;

                                        default:
                                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn: Processing unknown schedule M worksheet: cnt {0}", stmt.GetFieldData("cnt")); }
                                            break;
                                    }
                                }
                                else if (sFormType == "K")
                                {
                                    if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing Schedule K worksheet..."); }
                                    string cntAtt = stmt.GetFieldData("cnt");
                                    switch (cntAtt)
                                    {
                                        // Example: cnt 4A twice and then OA gives K_CERT_ENT 1,
                                        // K_CERT_ENT 2 and K_OTH_AMT 1.
                                        case "4A":
                                            certCount++;
                                            stmt.SetAttribute("NAME", "K_CERT_ENT"); // tell processor to do 'k records' processing
                                            stmt.SetAttribute("INSTANCEMAJOR", certCount);
                                            break;

                                        case "4B":
                                            indEstCount++;
                                            stmt.SetAttribute("NAME", "K_IND_ESTATE"); // tell processor to do 'k records' processing
                                            stmt.SetAttribute("INSTANCEMAJOR", indEstCount);
                                            break;

                                        case "OA":
                                            otherAmountCount++;
                                            stmt.SetAttribute("NAME", "K_OTH_AMT"); // tell processor to do 'k records' processing
                                            stmt.SetAttribute("INSTANCEMAJOR", otherAmountCount);
                                            break;

                                        case "RA":
                                            rentalOtherCount++;
                                            if (debugEvlaVo) { Log.Debug("Processing other rental expense"); }
                                            stmt.SetAttribute("NAME", "K_OTH_RENT"); // tell processor to do 'k records' processing
                                            // Each RA worksheet both becomes K_OTH_RENT with its
                                            // own instance and adds one row to the single shared
                                            // INCS_B record.
                                            stmt.SetAttribute("INSTANCEMAJOR", rentalOtherCount);
                                            // Produce W page template output
                                            XmlElement scheduleBPage = root.GetOrAddForm("INCS_B");
                                            // An empty or missing desc is still passed on, so
                                            // INCS_B gets a row for every RA worksheet.
                                            string desc = stmt.GetFieldData("desc");
                                            if (debugEvlaVo) { Log.DebugFormat("Adding other rental expense to INCS_B: {0}", desc); }
                                            // Other rental expense descriptions also become INCS_B
                                            // rows with code 04.
                                            scheduleBPage.AppendRow(desc, "04");

                                            break;

                                        default:
                                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn: Processing unknown schedule K worksheet: cnt {0}", stmt.GetFieldData("cnt")); }
                                            break;
                                    }




                                }
                                else
                                {

                                    if (debugEvlaVo)
                                    {
                                        Log.DebugFormat("EvlaVoImporter.GetReturn: Processing unknown worksheet.  Form {0} cnt {1}",
                                                        stmt.GetFieldData("fprm"), stmt.GetFieldData("cnt"));
                                    }


                                }
                            }

                            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing M3 worksheets"); }
                            //
                            // Build W pages from M3 worksheets
                            //    <TAXFORM name="SCHM3WKS" occur="1">
                            //    <FIELD name="part" data="1"/>
                            //    <FIELD name="line" data="6A"/>

                            Dictionary<string, int> instanceCounter = new Dictionary<string, int>();

                            // SCHM3WKS records are numbered per part and line combination in
                            // document order, independent of the worksheet counters above.
                            list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='SCHM3WKS' ]");

                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn: Processing {0} worksheets", list.Count); }

                            foreach (XmlElement worksheet in list)
                            {
                                // The key is part plus upper-cased line. Example: part 1, line
                                // "6a" gives SCHM3WKS_1_6A, and repeats get INSTANCEMAJOR 2, 3 and
                                // so on.
                                string lineKey = worksheet.GetFieldData("part") + "_"
                                    + worksheet.GetFieldData("line").ToUpper();
                                // In debug mode the computed key is kept on the record as "item"
                                // for inspection.
                                if (debugEvlaVo) { worksheet.SetAttribute("item", lineKey); }

                                int instance = 1; //count forms of same name

                                worksheet.SetAttribute("OLDNAME", "SCHM3WKS");

                                // Example: three worksheets for part 1 line "6a" and one for line
                                // "7" give SCHM3WKS_1_6A instances 1, 2 and 3, and SCHM3WKS_1_7
                                // instance 1.
                                if (instanceCounter.Keys.Contains(lineKey)) // already exists
                                {
                                    instance = instanceCounter[lineKey];
                                    instance++;
                                    instanceCounter[lineKey] = instance;
                                }
                                else // new
                                {
                                    instanceCounter[lineKey] = instance;
                                }
                                worksheet.SetAttribute("OLDNAME", "SCHM3WKS");
                                worksheet.SetAttribute("NAME", "SCHM3WKS_" + lineKey);
                                // INSTANCEMAJOR is replaced here too, so link ids on M3 worksheets
                                // map to the per-line instance.
                                worksheet.SetAttribute("INSTANCEMAJOR", instance);
                            }
                            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Done processing worksheets"); }


                        }
                    }
                }
            }
            tsStep = DateTime.Now;
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Processing Linkid maps..."); }

            //
            //  Iterate through all statements, searching for and building maps for linkid values
            //
            list = doc.SelectNodes("TAXRETURN/TAXFORM");

            // Map link_id to the parent record's name and to its instance text. They are built
            // from the document after all renames above, so they hold the final names.
            Dictionary<string, string> linkid2formnameMap = new Dictionary<string, string>();
            Dictionary<string, string> linkid2forminstMap = new Dictionary<string, string>();

            // Find Link Ids and the form/occurances
            foreach (XmlElement stmt in list)
            {
                XmlElement linkIdElememt = (XmlElement)stmt.SelectSingleNode("FIELD [ @NAME='link_id']");
                // A link_id of "0" or with no DATA marks no parent and is ignored.
                if ((linkIdElememt != null) && (linkIdElememt.HasAttribute("DATA")) && (linkIdElememt.GetAttribute("DATA") != "0"))
                {
                    string linkId = linkIdElememt.GetAttribute("DATA");
                    // The attribute is written on every record with a usable link_id, including
                    // duplicates kept in debug mode and records later skipped for lack of
                    // INSTANCEMAJOR.
                    stmt.SetAttribute("link_id", linkId);

                    if (debugEvlaVo) { Log.DebugFormat("...found link_id {0}", linkId); }

                    // Mark where this Link Id can be found
                    if ((stmt.GetAttribute("NAME") != TS_DUPLICATE_RECORD) && stmt.HasAttribute("NAME") && stmt.HasAttribute("INSTANCEMAJOR"))
                    {
                        // The name stored in the map is the current NAME, e.g. SCHED_C or
                        // BALANCESHEET_ASSET, not the source name.
                        string fromFormName = stmt.GetAttribute("NAME");
                        string fromInstanceMajor = stmt.GetAttribute("INSTANCEMAJOR");
                        string fromFormOccur = stmt.GetAttribute("FORM_OCCUR");

                        // FORM_OCCUR, set on rental Schedule E records, takes precedence over
                        // INSTANCEMAJOR. Statements linked to a rental therefore point at its
                        // rental ordinal, not its raw instance.
                        string instanceOccur = ((fromFormOccur ?? "") == "") ? fromInstanceMajor : fromFormOccur;   // use the form occurrance if it exists, instance major otherwise

                        if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: linkmaps: Adding link ID {0} to the maps for form {1} occurrence {2} (inst {3} formoccur {4})", linkId, fromFormName, instanceOccur, fromInstanceMajor, fromFormOccur); }

                        // Only the first form seen for a link_id is kept. A later form reusing the
                        // same ID does not override the maps.
                        if (!linkid2formnameMap.ContainsKey(linkId))
                        {
                            linkid2formnameMap.Add(linkId, fromFormName);
                        }
                        if (!linkid2forminstMap.ContainsKey(linkId))
                        {
                            linkid2forminstMap.Add(linkId, instanceOccur);
                        }

                        // Example: individual SCHED_C instance 2 gives "ACT1 002". Individual
                        // forms outside the table give null and set nothing. A business
                        // BALANCESHEET_ASSET instance 1 gives "1 ACT999 001".
                        string activity = BuildActivity(prodType, fromFormName, instanceOccur);
                        if (!String.IsNullOrEmpty(activity) && !stmt.HasAttribute(TS_ACTIVITY_ATTR))
                        {
                            stmt.SetAttribute(TS_ACTIVITY_ATTR, activity);
                        }

                        if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: linkmaps: Activity for form {0} occurrance {1} (inst {2} formoccur {3}) is {4}", fromFormName, instanceOccur, fromInstanceMajor, fromFormOccur, activity ?? "<null>"); }
                    }
                    else if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: linkmaps: skipping link ID {0} for form {1} occurrence {2}", linkId, stmt.GetAttribute("NAME"), stmt.GetAttribute("INSTANCEMAJOR")); }


                }
            }
            // The maps are stored under LINKFORM and LINKINST in the per-return dictionary and
            // travel to ImportReturn. The statement pass below also reads them directly.
            staticMaps.Add("LINKFORM", linkid2formnameMap);
            staticMaps.Add("LINKINST", linkid2forminstMap);
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Build linkid maps: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }

            //
            //  Now write all link_from values to the statements
            //    we can do this in the same loop, but the link_id values might not exist yet if not in the same order
            //    so we'll have to do another loop
            //
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Processing Link from..."); }
            tsStep = DateTime.Now;

            // The second pass is required because a link_from can appear before the form carrying
            // the matching link_id. The maps must be complete before any link_from is resolved.
            foreach (XmlElement stmt in list)
            {
                // A link_from of "0" or without DATA gets no link attributes at all.
                XmlElement linkFromElement = (XmlElement)stmt.SelectSingleNode("FIELD [ @NAME='link_from']");
                if ((linkFromElement != null) && (linkFromElement.HasAttribute("DATA")) && (linkFromElement.GetAttribute("DATA") != "0"))
                {
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: links: Processing links for form '{0}' inst '{1}'", stmt.GetAttribute("NAME"), stmt.GetAttribute("INSTANCEMAJOR")); }

                    string fromLinkId = linkFromElement.GetAttribute("DATA");
                    string linkFromFormName = "";
                    string linkFromInstance = "";

                    // The raw link id is always copied to the attribute. link_from_form and
                    // link_from_inst are set to empty text when the id is not in the maps, so
                    // every linked record carries all three.
                    stmt.SetAttribute("link_from", fromLinkId);

                    if (linkid2formnameMap.ContainsKey(fromLinkId))
                    {
                        linkFromFormName = linkid2formnameMap[fromLinkId];
                    }
                    if (linkid2forminstMap.ContainsKey(fromLinkId))
                    {
                        linkFromInstance = linkid2forminstMap[fromLinkId];
                    }

                    stmt.SetAttribute("link_from_form", linkFromFormName);
                    stmt.SetAttribute("link_from_inst", linkFromInstance);

                    // Add activity attribute
                    if (linkid2formnameMap.ContainsKey(fromLinkId) && linkid2forminstMap.ContainsKey(fromLinkId))
                    {
                        // A statement is re-derived from its parent only when it has no activity
                        // or still holds the generic business default. A more specific activity
                        // set in the first pass is kept.
                        if (!stmt.HasAttribute(TS_ACTIVITY_ATTR) || stmt.GetAttribute(TS_ACTIVITY_ATTR).StartsWith(TS_ACTIVITY_BUSINESS_DEFAULT))
                        {
                            // The "ITEM" suffix is appended after the code, e.g. a parent
                            // individual SCHED_C at instance 1 gives "ACT1 001 ITEM". A parent
                            // form outside the individual table gives null, and the existing
                            // Activity stays.
                            string activity = BuildActivity(prodType, linkFromFormName, linkFromInstance, "ITEM");
                            if (!String.IsNullOrEmpty(activity))
                            {
                                stmt.SetAttribute(TS_ACTIVITY_ATTR, activity);
                            }

                            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: links: Activity for link ID {0} (form {1} instance {2}) is {3}", fromLinkId, linkFromFormName, linkFromInstance, activity ?? "<null>"); }
                        }
                    }
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: links: form '{0}' inst '{1}' links to form '{2}' inst '{3}'", stmt.GetAttribute("NAME"), stmt.GetAttribute("INSTANCEMAJOR"), linkFromFormName, linkFromInstance); }

                }
            }
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Set up link_from attributes: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }

            //
            // Depreciation input
            //      add Activity fields for autos, rename assets without an activity
            //      create numeric 'hard' attributes on the source TS asset record for use later during computations.
            //

            tsStep = DateTime.Now;
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Processing assets/DEPR records"); }
            // DEPR records get an activity fix for listed-property types, the _NOACT rename, and
            // ten numeric attributes derived from their fields.
            list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='DEPR']");

            foreach (XmlElement deprElement in list)
            {
                // Most DEPR records have no type_list, or a type outside the list, and keep the
                // Activity from the link passes.
                XmlElement typeElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='type_list']");
                // TS automatically names type listed, e.g. "Auto", "Truck"
                String deptypeName;
                if ((typeElement != null) && (typeElement.HasAttribute("DATA")))
                {
                    // Upper-cased first, so "Auto" and "auto" both match AUTO. "Heavy SUV" becomes
                    // "HEAVY SUV".
                    deptypeName = typeElement.GetAttribute("DATA").ToUpper();
                    if (deptypeName == "AUTO" || deptypeName == "ELECTRIC" || deptypeName == "TRUCK" ||
                        deptypeName == "HEAVY SUV" || deptypeName == "TRUCKNO")
                    {
                        if (debugEvlaVo)
                        {
                            deprElement.SetAttribute("OldActivity", deprElement.GetAttribute(TS_ACTIVITY_ATTR));
                        }
                        // This overwrites any Activity set earlier. The instance is empty, so no
                        // number is added. Individual AUTO gives "ACT0 " + " " + "AUTO", i.e.
                        // "ACT0  AUTO" with two spaces, and business gives "3 ACT0  AUTO".
                        deprElement.SetAttribute(TS_ACTIVITY_ATTR, BuildActivity(prodType, "AUTO", "", deptypeName));
                    }
                }
                // A DEPR record still without an Activity after the link passes and the type fix
                // is renamed, e.g. DEPR becomes DEPR_NOACT with OLDNAME DEPR. It then no longer
                // matches DEPR.
                if (!deprElement.HasAttribute(TS_ACTIVITY_ATTR))
                {
                    deprElement.SetAttribute("OLDNAME", deprElement.GetAttribute("NAME"));
                    deprElement.SetAttribute("NAME", deprElement.GetAttribute("NAME") + "_NOACT");
                }


                XmlElement svcdtElement, dedElement, st179Element, spec_deprElement,
                                                       specadjElement, stspecElement, accumElement,
                                                       staccumElement, stdeprElement;

                // svcdtDate stays MinValue when svc_dt is missing or unparsable, which makes the
                // tax-year test below false.
                DateTime svcdtDate = DateTime.MinValue;

                decimal sec179 = 0, spec179 = 0;
                decimal specBonus = 0; // spec_depr = Bonus Depr
                decimal specBonusAdj = 0;
                bool bonusSpecial = false;
                decimal accumBasis = 0, slAccum = 0, sl179Accum = 0;
                String declspecValue = "";

                // Only the year of the service date is used, to decide whether the tax-year
                // subtraction applies to stDepr.
                svcdtElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='svc_dt']");
                if ((svcdtElement != null) && (svcdtElement.HasAttribute("DATA")))
                {
                    // An unparsable date falls back to MinValue, whose year never equals the tax
                    // year.
                    if (!DateTime.TryParse(svcdtElement.GetAttribute("DATA"), out svcdtDate)) { svcdtDate = DateTime.MinValue; }
                }

                dedElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='ded']");
                if ((dedElement != null) && (dedElement.HasAttribute("DATA")))
                {
                    // decimal.TryParse follows the current culture. A value that fails to parse
                    // counts as 0 rather than stopping the pass.
                    if (!decimal.TryParse(dedElement.GetAttribute("DATA"), out sec179)) { sec179 = 0; }
                }

                st179Element = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='st_179']");
                if ((st179Element != null) && (st179Element.HasAttribute("DATA")))
                {
                    if (!decimal.TryParse(st179Element.GetAttribute("DATA"), out spec179)) { spec179 = 0; }
                }
                spec_deprElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='spec_depr']");
                if ((spec_deprElement != null) && (spec_deprElement.HasAttribute("DATA")))
                {
                    if (!decimal.TryParse(spec_deprElement.GetAttribute("DATA"), out specBonus)) { specBonus = 0; }
                }
                specadjElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='spec_adj']");
                if ((specadjElement != null) && (specadjElement.HasAttribute("DATA")))
                {
                    if (!decimal.TryParse(specadjElement.GetAttribute("DATA"), out specBonusAdj)) { specBonusAdj = 0; }
                }
                stspecElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='st_spec']");
                if ((stspecElement != null) && (stspecElement.HasAttribute("DATA")))
                {
                    // bool.TryParse accepts only "true"/"false" text, case-insensitively. Any
                    // other flag value, such as "X" or "Y", leaves bonusSpecial false.
                    if (!bool.TryParse(stspecElement.GetAttribute("DATA"), out bonusSpecial)) { bonusSpecial = false; }
                }

                accumElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='accum']");
                if ((accumElement != null) && (accumElement.HasAttribute("DATA")))
                {
                    if (!decimal.TryParse(accumElement.GetAttribute("DATA"), out accumBasis)) { accumBasis = 0; }
                }
                staccumElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='st_accum']");
                if ((staccumElement != null) && (staccumElement.HasAttribute("DATA")))
                {
                    if (!decimal.TryParse(staccumElement.GetAttribute("DATA"), out slAccum)) { slAccum = 0; }
                }
                stdeprElement = (XmlElement)deprElement.SelectSingleNode("FIELD [ @NAME='st_depr']");
                if ((stdeprElement != null) && (stdeprElement.HasAttribute("DATA")))
                {
                    if (!decimal.TryParse(stdeprElement.GetAttribute("DATA"), out sl179Accum)) { sl179Accum = 0; }
                }


                // Derived depreciation values. Federal 179 is ded as-is and the state 179 adds
                // st_179 to it. Bonus amounts are floored at zero. The state-special bonus copies
                // only apply when st_spec parses as a boolean true. Example: ded=1000, st_179=500,
                // spec_depr=-20 gives fed179=1000, st179=1500, fedBonus=0.
                decimal fed179 = sec179,
                        fStSpec179 = sec179 + spec179,
                        fedAdjBonus = Math.Max(specBonus, 0),
                        stAdjBonus = Math.Max(specBonusAdj, 0),
                        fStSpecBonus = bonusSpecial ? fedAdjBonus : 0,
                        sStSpecBonus = bonusSpecial ? stAdjBonus : 0;

                // declineSpecial is "X" only when all four bonus figures are zero, so any positive
                // bonus leaves it blank.
                if (fedAdjBonus == 0 && stAdjBonus == 0 && fStSpecBonus == 0 && sStSpecBonus == 0) declspecValue = "X";

                // Accumulated values are floored at zero. The service-year branch subtracts the
                // 179 and special bonus only for assets placed in service in the tax year; other years
                // keep st_depr unchanged. Example: accum=5000, ded=1000, spec_adj=300 gives
                // fedAccum=3700.
                decimal fedAccumDepr = Math.Max(accumBasis - sec179 - stAdjBonus, 0), // Accum minus excess
                        stAccumDepr = Math.Max(slAccum - fStSpec179 - sStSpecBonus, 0),  // Accum minus excess
                        stDepr = svcdtDate.Year == ConverterUtil.Util.ITAX_YEAR
                                    ? sl179Accum - fStSpec179 - fStSpecBonus
                                    : sl179Accum;                        // Accum minus excess


                // The attributes are written with decimal.ToString under the current culture.
                // Every DEPR record gets all ten, including zeros and an empty declineSpecial.
                deprElement.SetAttribute("fed179", fed179.ToString());
                deprElement.SetAttribute("st179", fStSpec179.ToString());
                deprElement.SetAttribute("fedBonus", fedAdjBonus.ToString());
                deprElement.SetAttribute("fedPrBonus", stAdjBonus.ToString());
                deprElement.SetAttribute("stBonus", fStSpecBonus.ToString());
                deprElement.SetAttribute("stPrBonus", sStSpecBonus.ToString());
                deprElement.SetAttribute("declineSpecial", declspecValue);
                deprElement.SetAttribute("fedAccum", fedAccumDepr.ToString());
                deprElement.SetAttribute("stAccum", stAccumDepr.ToString());
                deprElement.SetAttribute("stDepr", stDepr.ToString());

            }
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Process depreciation records: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }

            //
            //  Processing Statement records into "flat" data records
            //

            tsStep = DateTime.Now;
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter: Processing statement records"); }
            // Find statements
            string[] statementTypes = { "SUPP_STM", "SUPP_STM_C_OE", "SCH_ESTM", "SUPP_STM_F_OE", "SUPP_STM_DEPR_AE" };
            // Each statement type is flattened separately. A type with no records in this return
            // adds nothing.
            foreach (String statementType in statementTypes)
            {
                // Used only in the debug log. The name actually created per row comes from
                // newStatementType, which may gain a form suffix.
                string newStatementBaseType = "TBL_" + statementType;

                if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Processing {0} statement records into {1}", statementType, newStatementBaseType); }
                // The type name is inserted into the XPath text. It comes from the fixed list
                // above.
                list = doc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='" + statementType + "']");
                if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: {0} {1} statement records", list.Count, statementType); }

                // SUPP_STM rows are grouped per parent form name, giving TBL_SUPP_STM_<form>. The
                // other statement types share one TBL_ name and are told apart only by OCCUR.
                if (list.Count > 0) // Only process if data exists
                {
                    foreach (XmlElement stmt in list)
                    {
                        if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: Processing statement record {0}", ConverterUtil.Util.GetFullXPathFromNode(stmt)); }
                        // Reset for each statement, so the SUPP_STM suffix from one row does not
                        // carry over to the next.
                        string newStatementType = "TBL_" + statementType;
                        XmlElement linkidElement = (XmlElement)stmt.SelectSingleNode("FIELD [ @NAME='link_from']");
                        // Statements without a link_from field, or whose field has no DATA, are
                        // only logged and are not copied to any table.
                        if (linkidElement == null)
                        {
                            Log.DebugFormat("EvlaVoImporter: statement row {0} does not have a link_from", ConverterUtil.Util.GetFullXPathFromNode(stmt));
                        }
                        else if (!linkidElement.HasAttribute("DATA"))
                        {
                            Log.DebugFormat("EvlaVoImporter: statement row {0} link ID has no data", ConverterUtil.Util.GetFullXPathFromNode(stmt));
                        }
                        else
                        {
                            // The raw DATA text is looked up as given. "0" is not filtered here,
                            // but the map pass never stores a "0" id, so such rows find no parent
                            // and are dropped.
                            String linkfrom = linkidElement.GetAttribute("DATA");
                            String formName = null;
                            String formInstance = null;
                            // The two maps are filled together, so an id is either in both or in
                            // neither. Both lookups are still checked.
                            if (linkid2formnameMap.ContainsKey(linkfrom) && linkid2forminstMap.ContainsKey(linkfrom))
                            {
                                formName = linkid2formnameMap[linkfrom];
                                formInstance = linkid2forminstMap[linkfrom];
                                if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: statement row refers to  form '{0}', occurrence '{1}'", formName, formInstance); }

                            }
                            else
                            {
                                if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter: cannot identify parent form for statement with link id {0}", linkfrom); }
                            }
                            if ((statementType == "SUPP_STM") && !String.IsNullOrEmpty(formName))
                            {
                                // Example: a SUPP_STM linked to a SCHED_C gives
                                // TBL_SUPP_STM_SCHED_C. Other statement types keep the plain TBL_
                                // name.
                                newStatementType = newStatementType + "_" + formName;
                            }
                            if (!String.IsNullOrEmpty(formName) && !String.IsNullOrEmpty(formInstance))
                            {
                                // The parent lookup matches INSTANCEMAJOR. The FORM_OCCUR check
                                // reads a FIELD, not the attribute set on Schedule E records, so
                                // it only triggers when the parent carries such a field.
                                XmlElement parentForm = (XmlElement)doc.SelectSingleNode("TAXRETURN/TAXFORM [ @NAME='" + formName + "'] [ @INSTANCEMAJOR='" + formInstance + "' ]");
                                // A parent that no longer matches name and INSTANCEMAJOR, e.g. one
                                // removed as a duplicate, leaves formInstance as the mapped value.
                                if (parentForm != null)
                                {
                                    if (parentForm.HasField("FORM_OCCUR"))
                                    {
                                        string parentformoccur = parentForm.GetFieldData("FORM_OCCUR");
                                        if (debugEvlaVo)
                                        {
                                            Log.DebugFormat("EvlaVoImporter: statements : form '{0}', occurrence '{1}' has FORM_OCCUR of '{2}'", formName, formInstance, parentformoccur);
                                        }
                                        formInstance = parentformoccur;
                                    }
                                }
                            }

                            XmlElement newStatement = null;
                            // Statements whose link_from has no resolvable parent form and
                            // instance are dropped from the flattened output, not placed in an
                            // orphan table.
                            if (!String.IsNullOrEmpty(formName) && !String.IsNullOrEmpty(formInstance))
                            {
                                // One table record exists per name and OCCUR. A second statement
                                // with the same parent reuses it and adds a new row rather than
                                // creating another record.
                                newStatement = (XmlElement)doc.SelectSingleNode("TAXRETURN/TAXFORM [ @NAME='" + newStatementType + "'] [ @OCCUR='" + formInstance + "' ]");
                                if (newStatement == null)
                                {
                                    if (debugEvlaVo)
                                    {
                                        Log.DebugFormat("EvlaVoImporter: Processing statement record {0} into new statement record:  NAME {1} FORM {2} OCCUR {3}", ConverterUtil.Util.GetFullXPathFromNode(stmt), newStatementType, formName, formInstance);
                                    }
                                    // New table records are appended at the end of TAXRETURN.
                                    // Their TBL_ names differ from the statement type, so they are
                                    // not in the list this loop is iterating.
                                    newStatement = doc.CreateElement("TAXFORM");
                                    newStatement.SetAttribute("NAME", newStatementType);
                                    newStatement.SetAttribute("FORM", formName);
                                    newStatement.SetAttribute("OCCUR", formInstance);
                                    // The source statement stays in the document. Only its desc
                                    // and amount values are copied into the table record.
                                    root.AppendChild(newStatement);
                                }
                                else
                                {
                                    if (debugEvlaVo)
                                    {
                                        Log.DebugFormat("EvlaVoImporter: Processing statement record {0} into statement record:  NAME {1} FORM {2} OCCUR {3}", ConverterUtil.Util.GetFullXPathFromNode(stmt), newStatementType, formName, formInstance);
                                    }
                                }
                            }
                            if (newStatement != null)
                            {
                                // Rows are numbered by probing for the first missing rowN field.
                                // Example: with row1 and row2 present, the new row and its
                                // desc/amount fields get suffix 3.
                                int rowElements = 1;
                                while (newStatement.SelectSingleNode("FIELD [ @NAME='row" + rowElements.ToString() + "']") != null)
                                {
                                    rowElements++;
                                }
                                if (debugEvlaVo)
                                {
                                    Log.DebugFormat("EvlaVoImporter: Processing statement record {0} into statement {1} col {2}", ConverterUtil.Util.GetFullXPathFromNode(stmt), ConverterUtil.Util.GetFullXPathFromNode(newStatement), rowElements);
                                }
                                XmlElement newStatementRow = doc.CreateElement("FIELD");
                                // The rowN marker has a NAME but no DATA. Its only role is to
                                // reserve the row number that the probe above counts.
                                newStatementRow.SetAttribute("NAME", "row" + rowElements.ToString());
                                newStatement.AppendChild(newStatementRow);


                                //
                                // Copy the row elements of the statement into the TBL_ record
                                foreach (String rowElementName in new string[]
                                     {
                                         "desc", "amount",
                                     }
                                    )
                                {
                                    // A source without desc or amount adds no column for that row.
                                    // A field without DATA is copied as a FIELD carrying only its
                                    // NAME.
                                    XmlElement descElement = (XmlElement)stmt.SelectSingleNode("FIELD [ @NAME='" + rowElementName + "']");
                                    if (descElement != null)
                                    {
                                        XmlElement newDescFldElement = doc.CreateElement("FIELD");
                                        newDescFldElement.SetAttribute("NAME", rowElementName + rowElements.ToString());
                                        if (descElement.HasAttribute("DATA"))
                                        {
                                            newDescFldElement.SetAttribute("DATA", descElement.GetAttribute("DATA"));
                                        }

                                        newStatement.AppendChild(newDescFldElement);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Return {0} Flatten statement records: {1} seconds", client.ID, (DateTime.Now - tsStep).TotalSeconds);
            }
            //
            // Generic mapping form and tax type
            //
            if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn:  creating DUMMY TAXFORM for generic mapping"); }
            // The DUMMY record is appended after the statement tables, so the TAXTYPE loop below
            // stamps it too.
            XmlElement dummyForm = doc.CreateElement("TAXFORM");
            dummyForm.SetAttribute("NAME", "DUMMY");
            root.AppendChild(dummyForm);

            // GetAttribute returns an empty string when the attribute is absent, so every record
            // then gets TAXTYPE="" rather than losing the attribute.
            String rootEntityType = root.GetAttribute("TAXTYPE");
            if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn:  Setting TAXTTYPE tp {0} for all TAXFORMs", rootEntityType); }
            // Every record, including ones added above and the DUMMY form, takes the root TAXTYPE,
            // so the mapping can select on it.
            foreach (XmlNode node in root.ChildNodes)
            {
                // Text and comment children are skipped. Only element children receive TAXTYPE.
                if (node is XmlElement)
                {
                    ((XmlElement)node).SetAttribute("TAXTYPE", rootEntityType);
                }
            }

            if (client.WhichSystem != modConstants.SysType.Individual)
            {
                //
                //  Rental Property charges are in INCS_B points, activity 29 
                //
                {
                    if (debugEvlaVo) { Log.Debug("EvlaVoImporter.GetReturn: Processing business 'Schedule E' (8825) worksheets"); }

                    // SCH_EWKS records here are business Schedule E worksheets, because the
                    // individual rental pass ran only for Individual returns.
                    XmlNodeList scheduleEWorksheets = root.GetForms("SCH_EWKS");
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn: Processing {0} 8825 worksheets", scheduleEWorksheets.Count); }

                    // Business Schedule E worksheets are renamed F8825_PROP after the link maps
                    // were built. Statements linked to them still refer to SCH_EWKS.
                    foreach (XmlElement worksheet in scheduleEWorksheets)
                    {
                        worksheet.SetAttribute("OLDNAME", worksheet.GetAttribute("NAME"));
                        worksheet.SetAttribute("NAME", "F8825_PROP");
                        // The code is written under "ACTIVITY", and XML attribute names are
                        // case-sensitive. The Activity attribute from the link pass, if any, stays
                        // beside it. Example: instance 4 gives "2 ACT6 004".
                        worksheet.SetAttribute("ACTIVITY", BuildActivity(prodType, "F8825_PROP", worksheet.GetAttribute("INSTANCEMAJOR")));
                    }


                    // These are the TBL_SCH_ESTM records built by statement flattening. OCCUR is
                    // the parent instance, or the parent's FORM_OCCUR field when it has one.
                    XmlNodeList expenseStatements = root.GetForms("TBL_SCH_ESTM");
                    if (debugEvlaVo) { Log.DebugFormat("EvlaVoImporter.GetReturn: Processing {0} 8825 expense worksheets", expenseStatements.Count); }

                    XmlElement incbpage = null;
                    // INCS_B is fetched or created only when expense tables exist. A return
                    // without them gets no empty INCS_B from this block.
                    if (expenseStatements.Count > 0)
                    {
                        incbpage = root.GetOrAddForm("INCS_B");
                    }


                    foreach (XmlElement worksheet in expenseStatements)
                    {
                        // The OCCUR text is read as an integer and becomes the property number on
                        // each expense row.
                        int prop_occur = worksheet.GetAttributeInt("OCCUR");

                        // An occurrence above 99 is sent as 0 so the property number stays within
                        // two digits.
                        if (prop_occur > 99) { prop_occur = 0; }


                        if (debugEvlaVo) { Log.DebugFormat("Processing expense record(s) for property {0} ({1})...", worksheet.GetAttributeInt("INSTANCEMAJOR"), prop_occur); }

                        // data structure is desc(.amount), desc#
                        for (int strIndex = 1; strIndex < 99; strIndex++)
                        {
                            // Probes desc1 through desc98 in order, since the loop stops before
                            // 99. Missing numbers are skipped, so a gap does not end the scan.
                            String strFld = "desc" + strIndex.ToString();

                            if (debugEvlaVo) { Log.DebugFormat("... looking for field {0}", strFld); }


                            // Each description found becomes one INCS_B row with code "29" and the
                            // property number, e.g. desc1 and desc2 for OCCUR 3 add two rows for
                            // property 3.
                            if (worksheet.HasField(strFld))
                            {
                                string desc = worksheet.GetFieldData(strFld);
                                if (debugEvlaVo) { Log.DebugFormat("... adding {0} as codfe 29 property {1}", desc, prop_occur); }

                                // incbpage is non-null here because it was created whenever expenseStatements
                                // has any entries.
                                incbpage.AppendRow(desc, "29", prop_occur.ToString());
                            }
                        }
                    }
                }


            }

            //
            //  Diagnostics
            //
            if (debugEvlaVo)
            {
                // Two copies of the transformed document are saved in debug mode: one in document
                // order and one sorted, which is easier to compare between runs.
                ConverterUtil.Util.SaveReturn("EvlaVoReturns", doc, returnID, "transformed");
                ConverterUtil.Util.SaveReturn("EvlaVoReturns", ConverterUtil.Util.SortTaxReturnXml(doc), returnID, "transformed-sorted");
            }

            //
            // Initialize VariableMaps for ImportInterface return
            //
            Dictionary<string, string> ts_varMaps;
            Dictionary<string, string> tsin_varMaps;
            Dictionary<string, string> tsors_varMaps;
            Dictionary<string, string> tsname_varMaps;
            Dictionary<string, string> tsfname_varMaps;
            Dictionary<string, string> tslname_varMaps;
            // Seven dictionaries are created for every return. The constructor arguments are only
            // capacity hints and do not limit the number of entries.
            ts_varMaps = new Dictionary<string, string>();
            tsin_varMaps = new Dictionary<string, string>(3);
            tsors_varMaps = new Dictionary<string, string>(2);
            tsfname_varMaps = new Dictionary<string, string>(3);
            tslname_varMaps = new Dictionary<string, string>(3);
            tsname_varMaps = new Dictionary<string, string>(3);
            try
            {
                // Build Variables for BizContext substitutions
                XmlNode clientNode = doc.SelectSingleNode("/TAXRETURN/TAXFORM [ @NAME='CLIENT' ]");
                // Without a CLIENT record the name and variable maps stay empty. Only the taxpayer
                // identifier entries added after the try are filled.
                if (clientNode != null)
                {
                    XmlElement element = null;

                    string filingStatus = null;
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='status']");
                    if (element != null)
                    {
                        filingStatus = element.GetAttribute("DATA");
                    }

                    //  TIN to taxpayerSSN
                    string primarySSN = null;
                    string secondarySSN = null;
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='pri_ssn']");
                    if (element != null)
                    {
                        primarySSN = element.GetAttribute("DATA");
                        // Any pri_ssn field replaces the client ID at once, whatever its length. A
                        // field with no DATA gives "", because GetAttribute returns empty text.
                        taxpayerSSN = primarySSN;
                    }
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='sec_ssn']");
                    if (element != null)
                    {
                        secondarySSN = element.GetAttribute("DATA");
                        // The spouse is keyed by "S". tsors maps both "S" and the spouse SSN
                        // itself to "2".
                        tsin_varMaps.Add("S", secondarySSN);
                        tsors_varMaps.Add(secondarySSN, "2");
                        tsors_varMaps.Add("S", "2");
                    }
                    // ----------------- FIRST
                    string primaryFirst = null;
                    // A blank key mirrors the taxpayer, so records with no owner code resolve to
                    // the taxpayer.
                    string secondaryFirst = null;
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='pri_first']");
                    if (element != null)
                    {
                        primaryFirst = element.GetAttribute("DATA");
                        // "T" and a single space both map to the taxpayer's first name, so an
                        // owner code that is blank resolves like "T".
                        tsfname_varMaps.Add("T", primaryFirst);
                        tsfname_varMaps.Add(" ", primaryFirst);

                    }
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='sec_first']");
                    if (element != null)
                    {
                        secondaryFirst = element.GetAttribute("DATA");
                        tsfname_varMaps.Add("S", secondaryFirst);
                    }
                    string primaryMiddle = null;
                    string secondaryMiddle = null;
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='pri_mid']");
                    if (element != null) { primaryMiddle = element.GetAttribute("DATA"); }
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='sec_mid']");
                    if (element != null) { secondaryMiddle = element.GetAttribute("DATA"); }

                    string primaryLast = null;
                    string secondaryLast = null;
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='pri_last']");

                    if (element != null)
                    {
                        primaryLast = element.GetAttribute("DATA");
                        tslname_varMaps.Add("T", primaryLast);
                        tslname_varMaps.Add(" ", primaryLast);
                    }
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='sec_last']");
                    if (element != null)
                    {
                        secondaryLast = element.GetAttribute("DATA");
                        tslname_varMaps.Add("S", secondaryLast);
                    }
                    else if ((secondarySSN != null) && (secondarySSN.Length > 0))
                    {
                        // With a spouse SSN but no sec_last field, the spouse takes the taxpayer's
                        // last name, which may be null if pri_last is also missing.
                        secondaryLast = primaryLast;
                        tslname_varMaps.Add("S", secondaryLast);
                    }

                    string primarySuffix = null;
                    string secondarySuffix = null;
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='pri_suffix']");
                    if (element != null) { primarySuffix = element.GetAttribute("DATA"); }
                    element = (XmlElement)clientNode.SelectSingleNode("FIELD [ @NAME='sec_suffix']");
                    if (element != null) { secondarySuffix = element.GetAttribute("DATA"); }

                    // Empty parts leave double spaces, which are collapsed and trimmed. Example:
                    // "Ann", null middle, "Lee" gives "Ann Lee". Runs of three or more spaces are
                    // only partly collapsed.
                    string consolName =
                        (primaryFirst + " " + primaryMiddle + " " + primaryLast + " " + primarySuffix).Replace("  ", " ").Trim();
                    // consolName is at least "" after Trim, so the check only excludes a taxpayer
                    // with no name parts at all.
                    if (consolName.Length > 0)
                    {
                        if (primarySSN != null) { tsname_varMaps.Add(primarySSN, consolName); }
                        tsname_varMaps.Add("T", consolName);
                        tsname_varMaps.Add(" ", consolName);
                    }
                    ts_varMaps.Add("$TNAME", consolName ?? "");

                    string spousename =
                        (secondaryFirst + " " + secondaryMiddle + " " +
                             secondaryLast + " " + secondarySuffix).Replace("  ", " ").Trim();
                    // A spouse name of one character or less is not mapped.
                    if (spousename.Length > 1)
                    {
                        tsname_varMaps.Add("S", spousename);
                        // The spouse name is also keyed by the spouse SSN, so a lookup can go
                        // through either the owner code or the identifier.
                        tsname_varMaps.Add(secondarySSN, spousename);
                    }
                    ts_varMaps.Add("$SNAME", spousename ?? "");

                    // Joint taxpayers not resolvable in spreadsheet export for names
                    if ((secondarySSN != null) && (secondarySSN.Length > 0))
                    {
                        // Example: taxpayer Ann and spouse Ben, both Lee, with no middle names,
                        // give a jointFirst of "Ann & Ben" and a jointLast of "Lee".
                        String jointFirst = primaryFirst + " & " + secondaryFirst;
                        String jointLast = primaryLast;
                        String jointName;

                        //  when there is a different 'secondary' last name
                        if (!String.IsNullOrEmpty(secondaryLast) && secondaryLast != primaryLast)
                        {
                            // Both last names are kept when they differ. Double spaces left by
                            // empty middle names are collapsed, but the result is not trimmed.
                            jointName = (primaryFirst + " " + primaryMiddle + " " + primaryLast + " & " +
                                                 secondaryFirst + " " + secondaryMiddle + " " + secondaryLast).Replace("  ", " ");
                        }
                        else
                        {
                            // For a shared last name the surname appears once at the end. Example:
                            // "Ann  & Ben  Lee" collapses to "Ann & Ben Lee".
                            jointName = (primaryFirst + " " + primaryMiddle + " & " +
                                              secondaryFirst + " " + secondaryMiddle + " " + primaryLast).Replace("  ", " ");
                        }

                        tsfname_varMaps.Add("J", jointFirst);
                        tslname_varMaps.Add("J", jointLast);
                        tsname_varMaps.Add("J", jointName);
                    }
                    else
                    {
                        // Without a spouse, "J" falls back to the taxpayer's first, last and full
                        // name.
                        tsfname_varMaps.Add("J", primaryFirst);
                        tslname_varMaps.Add("J", primaryLast);
                        tsname_varMaps.Add("J", consolName);
                    }
                    // With no pri_ssn the taxpayer SSN stays the client's ID.
                    if (primarySSN != null && primarySSN.Length == 9)
                    {
                        // Runs only for a nine-character pri_ssn. The assignment in the pri_ssn
                        // block has already set taxpayerSSN to the same value.
                        if (primarySSN != taxpayerSSN)
                        {
                            taxpayerSSN = primarySSN;
                        }
                    }

                    ts_varMaps.Add("$TLNAME", primaryLast ?? "");


                    if (!String.IsNullOrEmpty(secondarySSN))
                    {
                        if (String.IsNullOrEmpty(secondaryLast))
                        {
                            // The spouse last name falls back to the taxpayer's when the spouse
                            // has an SSN but no last name of their own.
                            ts_varMaps.Add("$SLNAME", primaryLast ?? "");
                        }
                        else
                        {
                            ts_varMaps.Add("$SLNAME", secondaryLast ?? "");
                        }
                    }
                    else
                    {
                        ts_varMaps.Add("$SLNAME", "");
                    }
                    // These values may be null when the CLIENT fields are absent. Dictionary
                    // allows null values, so these Adds do not throw.
                    ts_varMaps.Add("$FS", filingStatus);
                    ts_varMaps.Add("$TTIN", primarySSN);
                    ts_varMaps.Add("$STIN", secondarySSN);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception thrown attempting to build TS maps:\r\n" + ex.ToString());
            }

            // Taxpayer entries are added after the try. If sec_ssn equals the taxpayer SSN, or the
            // SSN was never set, the Add calls can throw here.
            tsin_varMaps.Add("T", taxpayerSSN);
            // The taxpayer identifier is always added under "T", blank and "J" keys, even when no
            // CLIENT record exists. It is then the client ID or the pri_ssn value.
            tsin_varMaps.Add(" ", taxpayerSSN);
            tsin_varMaps.Add("J", taxpayerSSN);
            // tsors ends with "1" for the taxpayer SSN and the T, blank and J codes, and "2" for
            // the spouse SSN and S.
            tsors_varMaps.Add(taxpayerSSN, "1");
            tsors_varMaps.Add("T", "1");
            tsors_varMaps.Add(" ", "1");
            tsors_varMaps.Add("J", "1");
            // Every per-return map is stored under a fixed key in the dictionary handed to
            // ImportReturn, next to LINKFORM and LINKINST.
            staticMaps.Add("TSTIN", tsin_varMaps);
            staticMaps.Add("TORS", tsors_varMaps);
            staticMaps.Add("TSFNAME", tsfname_varMaps);
            staticMaps.Add("TSLNAME", tslname_varMaps);
            staticMaps.Add("TSNAME", tsname_varMaps);
            staticMaps.Add("VAR", ts_varMaps);


            try
            {
                // A failure here is logged, and the method returns null.
                ret = new ImportReturn(this, returnID, taxpayerSSN, doc, staticMaps, prodType);
            }
            catch (Exception ex)
            {
                // The failure is logged but not rethrown, so the caller receives null, and
                // currentReturn is set to null below.
                Log.ErrorFormat("{0} thrown creating import return object for {1}: {2}", ex.GetType().Name, taxpayerSSN, ex);
            }
            if (debugEvlaVo)
            {
                Log.DebugFormat("EvlaVoImporter.GetReturn.Perf: Total time getting return {0} was {1} seconds", client.ID, (DateTime.Now - tsTotal).TotalSeconds);
            }
            // The result is also kept on the instance as currentReturn, even when it is null.
            currentReturn = ret;
            return ret;
        }

        /// <summary>
        /// Builds the activity code used to group records. Individual returns map only the listed
        /// forms and return null for others.
        /// </summary>
        private string BuildActivity(ConverterUtil.ProductTypes prodType, string form, string inst)
        {
            // Passes a null description, so the code ends after the padded instance and gets no
            // suffix.
            return BuildActivity(prodType, form, inst, null);
        }
        /// <summary>
        /// The individual table lists five forms and returns null for any other. The business table
        /// always produces a code, falling back to the default.
        /// </summary>
        private string BuildActivity(ConverterUtil.ProductTypes prodType, string form, string inst, string desc)
        {
            string activity = null;
            if (prodType == ConverterUtil.ProductTypes.Individual)
            {
                // The form is upper-cased before matching, so "sched_c" and "SCHED_C" give the
                // same code.
                switch (form.ToUpper())
                {
                    case "SCHED_C":
                        activity = "ACT1 ";
                        break;
                    case "SCHED_F":
                        activity = "ACT2 ";
                        break;
                    case "SCH_EWKS":
                        activity = "ACT3 ";
                        break;
                    case "F4835":
                        activity = "ACT4 ";
                        break;
                    case "AUTO":
                        activity = "ACT0 ";
                        break;
                }
            }
            else
            {
                // SCH_EWKS and F8825_PROP share one business code, so a property keeps its
                // activity whether it is referenced by the old name or the new one.
                switch (form.ToUpper())
                {
                    // 1120, 1120S, 1065
                    case "AUTO":
                        activity = "3 ACT0 ";
                        break;
                    case "SCH_EWKS":
                    case "F8825_PROP":
                        activity = "2 ACT6 ";
                        break;
                    case "SCHED_F":
                        activity = "2 ACT4 ";
                        break;

                    // Business forms without a specific mapping get the default. Link processing
                    // later treats that prefix as replaceable.
                    default:
                        // Any unlisted business form, including an empty name, gets the default
                        // that the second link pass later treats as replaceable.
                        activity = TS_ACTIVITY_BUSINESS_DEFAULT;
                        break;
                }
            }
            //
            // Conform units to X3
            //
            int instance;
            // The instance is padded to three digits. Example: a business F8825_PROP with instance
            // 4 gives "2 ACT6 004".
            if (!String.IsNullOrEmpty(activity) && int.TryParse(inst, out instance))
            {
                // D3 sets a minimum width of three digits: 4 gives "004", 12 gives "012" and 1234
                // stays "1234". A non-numeric or empty instance adds nothing.
                activity += instance.ToString("D3");
            }
            if (!String.IsNullOrEmpty(activity) && !String.IsNullOrEmpty(desc))
            {
                // The description is appended after a space, e.g. "ACT0 AUTO" for an individual
                // auto with no instance.
                activity = activity + " " + desc;
            }
            if (debugEvlaVo) { Log.DebugFormat("BuildActivity for form {0} instance {1} desc {2} is {3}", form, inst, desc ?? "<null>", activity ?? "<null>"); }
            return activity;
        }

        /// <summary>Perform a pre-defined operation on one or more arguments.</summary>
        public string Compute(XmlElement elForm, string formula, params string[] args)
        {
            // Holds the formula split on dots. Index 0 selects the case and index 1, when present,
            // picks the ASSET result.
            string[] fparts;
            Log.DebugFormat("EvlaVoImporter.Compute called for formula {0}", formula);

            // Cleanup args
            for (int i = 0; i < args.Length; i++)
            {
                // Null arguments become "" and all arguments are trimmed in place. An array passed
                // directly by the caller is changed as well.
                if (args[i] == null) { args[i] = ""; }
                args[i] = args[i].Trim();
                if (debugEvlaVo) { Log.DebugFormat("ARG{0} = '{1}'", i, args[i]); }
            }

             // Break key / sub-key
            {
                // The formula is upper-cased before splitting, e.g. "asset.class" gives ASSET and
                // CLASS, so matching ignores case.
                fparts = formula.ToUpper().Split('.');

                // The 'MainFormula' is the 'key' we use in the switch / case below
                //   the SubFormula is our 'secondary key', e.g. in class/life tables:   
                //      formula = ASSET.CLASS, mainFormula = ASSET, subFormula = CLASS
                string mainFormula = fparts[0];

                switch (mainFormula)
                {
                    case "FISCALYEARBEGIN":
                            {
                                // Blank for a calendar year begin date
                                String fyBegin = "";
                                if (args.Length > 0)
                                {
                                    // Only the first argument is used. Example: TAX_YEAR followed
                                    // by "0101" returns "", and any other date text is returned
                                    // unchanged.
                                    fyBegin = args[0];

                                }
                                // A calendar-year begin date returns empty, so only fiscal-year
                                // dates are passed on.
                                if (fyBegin == ConverterUtil.Util.TAX_YEAR + "0101")
                                {
                                    fyBegin = "";
                                }
                                return fyBegin;
                            }
                    case "FISCALYEAREND":
                        {
                            // Blank for a calendar year end date
                            String fyEnd = "";
                            if (args.Length > 0)
                            {
                                // Same rule for end dates: TAX_YEAR followed by "1231" returns "",
                                // and any other value passes through.
                                fyEnd = args[0];
                            }
                            if (fyEnd == ConverterUtil.Util.TAX_YEAR + "1231")
                            {
                                fyEnd = "";
                            }
                            return fyEnd;
                        }
                    //
                    // ASSET is its own table
                    //
                    case "ASSET":
                        // switch on next special subformula
                        if (fparts.Length > 1)
                        {
                            // Arguments are read by position: life, method, depreciation method,
                            // recovery period, convention, listed type. Missing trailing arguments
                            // stay empty.
                            Log.Debug("ASSET processing");
                            // Universal inputs
                            string life = "";
                            string meth = "";
                            string depmeth = "";
                            string recov = "";
                            string conv = "";
                            string listtype = "";
                            decimal lval = 0;
                            decimal rval = 0;

                            if (args.Length > 0)
                            {
                                life = args[0];
                            }
                            if (args.Length > 1)
                            {
                                meth = args[1];
                            }
                            if (args.Length > 2)
                            {
                                depmeth = args[2];
                            }
                            if (args.Length > 3)
                            {
                                recov = args[3];
                            }

                            if (args.Length > 4)
                            {
                                conv = args[4];
                            }
                            if (args.Length > 5)
                            {
                                listtype = args[5];
                            }

                            // Example: life "5.0" becomes "5" and "27.50" becomes "27.5", so the
                            // text matches the case labels below. Non-numeric text stays as given.
                            if (decimal.TryParse(life, out lval))
                            {
                                // Numeric life and recovery are reformatted so that "5.0" matches
                                // the switch labels as "5" and "27.50" as "27.5".
                                life = lval.ToString("#0.#");
                                if (debugEvlaVo)
                                {
                                    Log.DebugFormat("Reformatted life to '{0}'", life);
                                }
                            }

                            if (decimal.TryParse(recov, out rval))
                            {
                                recov = rval.ToString("#0.#");
                                if (debugEvlaVo)
                                {
                                    Log.DebugFormat("Reformatted recov to '{0}'", recov);
                                }
                            }

                            // An empty life falls back to the recovery period, then to 1.0.
                            if (String.IsNullOrEmpty(life))
                            {
                                if (!String.IsNullOrEmpty(recov))
                                {
                                    life = recov;
                                    if (debugEvlaVo)
                                    {
                                        Log.DebugFormat("Invalid life specified, defaulted to recovery period  ({0})", recov);
                                    }
                                }
                                else
                                {
                                    life = "1.0";
                                    if (debugEvlaVo)
                                    {
                                        Log.Debug("Invalid life and recovery period specified, defaulted to 1.0");
                                    }
                                }
                            }

                            // Logged before translation. The second message after the switches
                            // shows the converted values.
                            Log.DebugFormat("COMPUTE ASSET inputs:  life={0} meth={1} depmeth={2} recov={3} conv={4} listtype={5}",
                                            life, meth, depmeth, recov, conv, listtype);

                            //
                            // normalize accepted TS enumeration types to converter format
                            //
                            if (!conv.IsEmptyOrWhitespace())
                            {
                                // Untranslated convention names are logged and kept as given. Such
                                // a value is neither MQ nor HY, so the MACRS tables below do not
                                // apply.
                                switch (conv)
                                {
                                    // "StraightLine" as a convention becomes "S/L". The S/L branch
                                    // later turns that convention into HY.
                                    case "HalfYear": conv = "HY"; break;
                                    case "MidQuarter": conv = "MQ"; break;
                                    case "MidMonth": conv = "MM"; break;
                                    case "StraightLine": conv = "S/L"; break;
                                    default:
                                        Log.DebugFormat("DID NOT TRANSLATE conv: {0}", conv);
                                        break;
                                }

                            }
                            if (!depmeth.IsEmptyOrWhitespace())
                            {
                                // Example: "Db200" becomes "200 DB", selecting the 200 DB table
                                // below. An unknown depreciation method skips every method table.
                                switch (depmeth)
                                {
                                    case "Db200": depmeth = "200 DB"; break;
                                    case "Db150": depmeth = "150 DB"; break;
                                    case "Db": depmeth = "DB"; break;
                                    case "StraightLine": depmeth = "S/L"; break;
                                    case "Amortization": depmeth = "AMORTIZATION"; break;
                                    case "Land": depmeth = "LAND"; break;
                                    default:
                                        Log.DebugFormat("DID NOT TRANSLATE depmeth: {0}", depmeth);
                                        break;
                                }
                            }
                            if (!meth.IsEmptyOrWhitespace())
                            {
                                // Only Amortization and Land are translated. Other method values
                                // stay as given and are not logged.
                                switch (meth)
                                {
                                    case "Amortization": meth = "AMORTIZATION"; break;
                                    case "Land": meth = "LAND"; break;
                                }
                            }
                            if (!listtype.IsEmptyOrWhitespace())
                            {
                                // Example: "HeavySuv" becomes "HEAVY SUV", which the override
                                // switch below maps to class "09".
                                switch (listtype)
                                {
                                    //
                                    // Section 280F listed property types
                                    //
                                    case "Auto": listtype = "AUTO"; break;
                                    case "Truck": listtype = "TRUCK"; break;
                                    case "Electric": listtype = "ELECTRIC"; break;
                                    case "HeavySuv": listtype = "HEAVY SUV"; break;
                                    case "TruckNoLimits": listtype = "TRUCKNO"; break;
                                    default:
                                        Log.DebugFormat("DID NOT TRANSLATE listtype: {0}", listtype);
                                        break;
                                }
                            }
                            
                            Log.DebugFormat("COMPUTE ASSET translated inputs:  life={0} meth={1} depmeth={2} recov={3} conv={4} listtype={5}",
                                            life, meth, depmeth, recov, conv, listtype);



                            // Each method block below runs only while outClass is still empty. The
                            // first block that sets a class wins.
                            string outClass = "";
                            string outGds = life;
                            string outAds = life;
                            //
                            // Determine method based on MACRS Depr Method and Convention
                            string outMethod = "S/L";
                            // An empty convention is treated as half-year, so the MACRS tables
                            // below apply.
                            string convention = conv == "" ? "HY" : conv;


                            // Example: depmeth "Db200", life "5", conv "HalfYear" give method
                            // "200", class "02", GDS "5" and ADS "5".
                            if (outClass == "" && depmeth == "200 DB")
                            {
                                // MACRS - Personal property (3, 5, 7, 10 years life)
                                if (convention == "MQ" || convention == "HY")
                                {
                                    // With a convention other than MQ or HY, this block does
                                    // nothing and the method stays "S/L". A 200 DB asset with MM
                                    // ends with class "98" from the fallback.
                                    outMethod = "200";
                                    switch (life)
                                    {
                                        case "3":
                                            outClass = "30";
                                            outAds = "4";
                                            break;

                                        case "5":
                                            outClass = "02";
                                            outAds = "5";
                                            break;

                                        case "7":
                                            outClass = "04";
                                            outAds = "10";
                                            break;

                                        case "10":
                                            outClass = "40";
                                            outAds = "18";
                                            break;
                                        default:
                                            outClass = "98";
                                            break;
                                    }
                                }
                            }



                            // Example: 150 DB, life 15, HY give method "150", class "10", GDS "15"
                            // and ADS "20". Lives 3 and 5 keep ADS equal to the life.
                            if (outClass == "" & depmeth == "150 DB")
                            {
                                if (convention == "MQ" || convention == "HY")
                                {
                                    outMethod = "150";
                                    switch (life)
                                    {
                                        case "3":
                                            outClass = "60";
                                            break;
                                        case "5":
                                            outClass = "61";
                                            break;
                                        case "7":
                                            outClass = "65";
                                            outAds = "10";
                                            break;
                                        case "10":
                                            outClass = "75";
                                            outAds = "10";
                                            break;
                                        case "15":
                                            outClass = "10";
                                            outAds = "20";
                                            break;
                                        case "20":
                                            outClass = "82";
                                            outAds = "25";
                                            break;
                                        default:
                                            outClass = "98";
                                            break;
                                    }
                                }
                            }
                            // Lives other than 15, 18 and 19 leave the class empty but the method
                            // "ACR". The fallback then gives class "98" with method "ACR".
                            if (outClass == "" & depmeth == "DB")
                            {
                                if (convention == "MQ" || convention == "HY")
                                {
                                    outMethod = "ACR";
                                    switch (life)
                                    {
                                        case "15":
                                            outClass = "15";
                                            break;
                                        case "18":
                                            outClass = "16";
                                            break;
                                        case "19":
                                            outClass = "17";
                                            break;
                                    }
                                }
                            }
                            // Every life reaches the switch, so the class ends as "12", "13", "14"
                            // or "98". Example: life "5" under S/L gives class "98".
                            if (outClass == "" && depmeth == "S/L")
                            {
                                outClass = "01";
                                outMethod = "S/L";
                                // An "S/L" convention is replaced by half-year, since
                                // straight-line is a method here, not a convention.
                                convention = convention == "S/L" ? "HY" : convention;
                                switch (life)
                                {
                                    case "27.5":
                                        outClass = "12";
                                        break;
                                    case "31.5":
                                        outClass = "13";
                                        break;
                                    case "39":
                                        outClass = "14";
                                        break;
                                    default:
                                        outClass = "98";
                                        break;      
                                }
                            }
                            // Amortization gives class "98" with method "S/L", whatever the life.
                            if (outClass == "" && depmeth == "AMORTIZATION")
                            {
                                outClass = "98";
                                outMethod = "S/L";

                            }
                            // LAND is checked on meth, not depmeth, and only when no earlier block
                            // set a class. Example: meth "Land" with an unknown depmeth gives
                            // class "89".
                            if (outClass == "" && meth == "LAND")
                            {
                                outClass = "89";
                            }
                            // A listed-property type always overrides any class chosen from method
                            // and life.
                            switch (listtype)
                            {
                                case "TRUCKNO":
                                    outClass = "05";
                                    break;
                                case "AUTO":
                                    outClass = "06";
                                    break;
                                case "ELECTRIC":
                                    outClass = "07";
                                    break;
                                case "TRUCK":
                                    outClass = "08";
                                    break;
                                case "HEAVY SUV":
                                    outClass = "09";
                                    break;
                            }



                            // If we fall through and we don't know what is going on, return Other
                            if (outClass == "")
                            {
                                // Reached when no table matched and no listed type applied, e.g.
                                // an empty depmeth and meth with no listed type.
                                outClass = "98";
                            }
                            // GDS always equals the normalized life, or its recovery or 1.0
                            // fallback. Only ADS is changed by the tables.
                            Log.DebugFormat("COMPUTE ASSET results:  Class={0} Method={1} GDS={2} ADS={3} Convention={4}",
                                            outClass, outMethod, outGds, outAds, convention);

                            // All derived values are computed every call, and the subformula only
                            // picks which one is returned.
                            switch (fparts[1])
                            {
                                // Example: formula "ASSET.CONV" with convention "HalfYear" returns
                                // "HY". An unknown subformula is logged and returns "".
                                case "CLASS": return outClass;
                                case "METH": return outMethod;
                                case "GDS": return outGds;
                                case "ADS": return outAds;
                                case "CONV": return convention;
                                default:
                                    Log.WarnFormat("Compute: Subformula parameter '{0}' does not exist.  Specified formula: {1}", fparts[1], formula);
                                    return "";
                            }


                        }
                        Log.WarnFormat("Compute: Formula '{0}' requires additional second parameter for return value", formula);
                        return "";
                    case "STATESPECIAL":
                        {

                            // Arguments: state special flag, federal basis, state basis. The bases
                            // must parse as decimals and the flag as "true" or "false".
                            Log.Debug("STATESPECIAL processing");

                            // Universal inputs
                            string ssFlag = "";
                            string fedBasis = "";
                            string stBasis = "";
                            decimal fedBasisD = 0;
                            decimal stBasisD = 0;
                            bool ssFlagB;

                            if (args.Length > 0)
                            {
                                ssFlag = args[0];
                            }
                            if (args.Length > 1)
                            {
                                fedBasis = args[1];
                            }
                            if (args.Length > 2)
                            {
                                stBasis = args[2];
                            }
                            // Any unparsable input returns "", not "0", so callers can tell bad
                            // input apart from a zero difference.
                            if (!decimal.TryParse(fedBasis, out fedBasisD))
                            {
                                if (debugEvlaVo)
                                {
                                    Log.DebugFormat("Invalid Fed basis '{0}'", fedBasis ?? "<null>");
                                }
                                return "";
                            }

                            if (!decimal.TryParse(stBasis, out stBasisD))
                            {
                                if (debugEvlaVo)
                                {
                                    Log.DebugFormat("Invalid state basis '{0}'", stBasis ?? "<null>");
                                }
                                return "";
                            }
                            // bool.TryParse accepts only true or false text, ignoring case. Flags
                            // such as "X" or "Y" make the whole computation return "".
                            if (!bool.TryParse(ssFlag, out ssFlagB))
                            {
                                if (debugEvlaVo)
                                {
                                    Log.DebugFormat("Invalid state special flag '{0}'", ssFlag ?? "<null>");
                                }
                                return "";
                            }
                            // When the special flag is false the difference is 0. Otherwise it is
                            // the federal basis minus the state basis, e.g. 1000 and 800 give
                            // "200".
                            if (!ssFlagB)
                            {
                                return "0";
                            }
                            // The difference can be negative, e.g. 800 and 1000 give "-200". It is
                            // formatted with the current culture.
                            return (fedBasisD - stBasisD).ToString();
                        }
                }

            }
            // Every known case returns on its own, so this is reached only for unknown main
            // formulas, e.g. "FOO.BAR".
            Log.WarnFormat("Compute: Formula '{0}' does not exist.  Specified formula: {1}", fparts[0], formula);
            return "";
        }
    }
}
