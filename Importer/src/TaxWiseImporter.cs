/*
 * Loads client returns from per-user folders through TTaxLoader23, lists them as user-qualified
 * IDs, and turns a chosen return into an ImportReturn whose XML has been reshaped for the output
 * mapping. Initialize fills Users and Clients, which GetReturnList and GetReturn then read.
 * GetReturn walks the forms in document order: it renames them, splits multi-row worksheets into
 * one TAXFORM per row, fixes the parent links of asset records, and builds lookup maps that
 * include the VAR map of return-level values. Some forms depend on values left by earlier ones in
 * the same walk, such as the resident states set by the main info form and the main address set by
 * the business main form. Compute is called later with a form element and a formula name to derive
 * asset class, method, convention and recovery periods, activity keys, bonus amounts and renamed
 * form names; its activity and rename paths read currentReturn, so that property has to be set
 * first.
 */
using ConverterUtil;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using TTaxView23;


namespace Importer
{
    /// <summary>
    /// Holds one loader and the clients it found, keyed by user folder name, and is reused across
    /// GetReturn calls. sTResSt and sSResSt keep their values between calls and are overwritten
    /// only when an AABF form is processed.
    /// </summary>
    public class TaxWiseImporter : Importer.IImporter
    {
        #region "Attributes & Constructor"
        /// <summary>
        /// Static, so once any constructor turns it on it stays on for every instance in the
        /// process. It gates the verbose debug logging and the saving of return XML in GetReturn.
        /// </summary>
        private static bool debugTaxWise = false;

        /// <summary>
        /// Lets callers outside this class read the shared debug switch.
        /// </summary>
        public static bool isDebug() { return debugTaxWise; }
        /// <summary>
        /// Created afresh by each Initialize call and used only there and in Load to read the
        /// client files.
        /// </summary>
        private TTaxLoader23 Loader;

        private const string _NO_ACT = "NO ACTIVITY FOR FORM ";

        /// <summary>
        /// Not assigned anywhere in this class. FormRename(string), isForm, BuildActivity and the
        /// ACTIVITY and RENAME branches of Compute read its tax type and product type, so the
        /// caller has to set it before those run.
        /// </summary>
        public ImportReturn currentReturn { get; set; }

        /// <summary>
        /// Maps a user folder name to every client loaded for that user across all requested system
        /// types. The key is an empty string when the product folder has no users subfolder.
        /// Initialized reports true as soon as this holds one entry.
        /// </summary>
        private Dictionary<string, TTaxClients> Clients = new Dictionary<string, TTaxClients>();

        /// <summary>
        /// Prefix for the fields this importer adds to business forms (RSSN and the physical
        /// address fields), keeping them apart from fields read from the return.
        /// </summary>
        private const string PEIPrefix = "PEI_";

        /// <summary>
        /// Additional-dependents worksheet geometry: 50 rows of 12 fields each, starting at field
        /// 1. The row count is reused for the interest, dividend and Schedule D statements and the
        /// balance sheets, and the row width is reused as the stride of the Schedule D worksheet.
        /// </summary>
        private const int ADDLDEP_ROWS = 50;
        private const int ADDLDEP_COLS = 12;

        /// <summary>
        /// Column offsets inside one 12-field dependent row. A field number is 1 + row * 12 +
        /// offset, so the SSN of row 2 (zero-based) is field 1 + 24 + 5 = 30.
        /// </summary>
        private const int ADDLDEP_COL_FNAM = 0;
        private const int ADDLDEP_COL_LNAM = 1;
        private const int ADDLDEP_COL_CTRL = 2;
        private const int ADDLDEP_COL_DOB = 3;
        private const int ADDLDEP_COL_AGE = 4;
        private const int ADDLDEP_COL_SSN = 5;
        private const int ADDLDEP_COL_REL = 6;
        private const int ADDLDEP_COL_MON = 7;
        private const int ADDLDEP_COL_CODE = 8;
        private const int ADDLDEP_COL_CTC = 9;

        /// <summary>
        /// Separates the user folder name from the client ID in return IDs, so a client in folder
        /// user1 gets user1, a backslash, then its client ID. GetReturn splits on the same
        /// character.
        /// </summary>
        private const char _DELIM = '\\';

        private static ILog Log = LogManager.GetLogger("Importer");
        /// <summary>
        /// User folder names in the order they were found. Holds a single empty name when there is
        /// no users subfolder.
        /// </summary>
        private List<string> Users = new List<string>();

        /// <summary>
        /// Turns on debug mode when the DebugTaxWise app setting reads true in any letter case,
        /// then loads individual returns only.
        /// </summary>
        public TaxWiseImporter(string productFolder)
        {
            // Skipped once debug mode is on. Any other setting value, or a missing key, leaves the
            // flag as it is, so a later instance never switches it back off.
            if (!debugTaxWise && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugTaxWise"]))
            {
                if (ConfigurationManager.AppSettings["DebugTaxWise"].ToLower() == "true")
                {
                    debugTaxWise = true;
                }
            }
            Initialize(productFolder);
        }

        /// <summary>
        /// Same setting check as the single-argument constructor, but loads the system types
        /// selected by type.
        /// </summary>
        public TaxWiseImporter(string productFolder, ProductTypes type)
        {
            if (!debugTaxWise && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugTaxWise"]))
            {
                if (ConfigurationManager.AppSettings["DebugTaxWise"].ToLower() == "true")
                {
                    debugTaxWise = true;
                }
            }
            Initialize(productFolder, type);
        }

        #endregion "Attributes & Constructor"

        #region IImporter

        /// <summary>
        /// True once at least one user has an entry in Clients. Load adds that entry whenever the
        /// loader returns a non-null collection, even an empty one.
        /// </summary>
        public bool Initialized
        {
            get
            {
                bool _result = Clients != null && Clients.Count > 0;
                Log.DebugFormat("Initialized: {0}", _result);
                return _result;
            }
        }

        /// <summary>
        /// Defaults to individual returns; business returns are only loaded through the overload
        /// that takes a product type.
        /// </summary>
        public void Initialize(string productFolder)
        {
            Initialize(productFolder, ProductTypes.Individual);
        }

        /// <summary>
        /// Resets the loader, Users and Clients, finds the user subfolders, and loads each user's
        /// clients for the chosen system types. An error while listing folders ends the call with
        /// nothing loaded. An error for one user is logged, and the next user is still tried.
        /// </summary>
        public void Initialize(string productFolder, ProductTypes type)
        {
            Log.InfoFormat("TaxWiseImporter Initializing with folder {0}", productFolder);
            // Set up the loader
            Loader = new TTaxLoader23();

            // Clear out the user list and the client dictionary
            Users = new List<string>();
            Clients = new Dictionary<string, TTaxClients>();

            // Strips one trailing slash or backslash so that the users check and the path joins
            // below work on a bare folder name. For example, a folder ending data\ becomes data.
            if (productFolder.EndsWith("/") || productFolder.EndsWith("\\"))
            {
                productFolder = productFolder.Left(productFolder.Length - 1);
            }

            // A product folder that does not already end in users is redirected to its users
            // subfolder when that subfolder exists. Otherwise the folder is used as it stands and
            // treated as a single-user folder.
            if (!productFolder.ToLower().EndsWith("users"))
            {
                if (Directory.Exists(productFolder + "\\users"))
                {
                    productFolder += "\\users";
                }
            }

            try
            {
                // Get a list of user directories
                if (productFolder.ToLower().EndsWith("users") && Directory.GetDirectories(productFolder).Length > 0)
                {
                    if (debugTaxWise)
                    {
                        Log.DebugFormat("Getting list of users from folder '{0}'", productFolder);
                    }
                    foreach (string sDir in Directory.GetDirectories(productFolder))
                    {
                        if (debugTaxWise)
                        {
                            Log.DebugFormat("... user '{0}'", sDir);
                        }
                        // DirectoryInfo.Name gives the folder's own name without the parent path,
                        // and that name is the key used in Clients and in return IDs.
                        DirectoryInfo di = new DirectoryInfo(sDir);
                        Users.Add(di.Name);
                    }
                }
                else
                {
                    if (debugTaxWise)
                    {
                        Log.Debug("Not processing TaxWise users.");
                    }
                    // A single empty user name stands for the product folder itself. The user
                    // folder built below is then the product folder plus a backslash, and the
                    // return IDs carry no user prefix.
                    Users.Add("");
                }
            }
            catch (Exception exception)
            {
                // Clients is still empty at this point, so Initialized stays false.
                Log.ErrorFormat("{0} thrown attempting to extract user directories from {1}: {2}", exception.GetType().ToString(), productFolder, exception);
                return;
            }
            Log.DebugFormat("{0} user folders identified", Users.Count);
            if (Users.Count == 0)
            {
                Log.Error("There are no valid TaxWise user folders");
                return;
            }

            int iLoaded = 0;
            // Each user is loaded on its own. Load throws when the loader fails, which ends that
            // user's remaining system types but not the loop.
            foreach (string User in Users)
            {
                // For the empty user this is the product folder followed by a single backslash.
                string userFolder = productFolder + "\\" + User;
                try
                {
                    if (debugTaxWise)
                    {
                        Log.DebugFormat("Getting return list from folder '{0}'", userFolder);
                    }
                    // type is tested as a set of flags, so Individual combined with Business loads
                    // four system types per user: individual, then corporation, partnership and S
                    // corporation.
                    if ((type & ProductTypes.Individual) != 0)
                    {
                        iLoaded += Load(User, userFolder, TTaxView23.modConstants.SysType.Individual);
                    }
                    if ((type & ProductTypes.Business) != 0)
                    {
                        iLoaded += Load(User, userFolder, TTaxView23.modConstants.SysType.Corporation);
                        iLoaded += Load(User, userFolder, TTaxView23.modConstants.SysType.Partnership);
                        iLoaded += Load(User, userFolder, TTaxView23.modConstants.SysType.SCorporation);
                    }
                }
                catch (Exception exception)
                {
                    if (debugTaxWise)
                    {
                        Log.DebugFormat("Exception getting return list from folder '{0}'", userFolder);
                    }
                    Log.ErrorFormat("{0} thrown loading data for user {1}: {2}", exception.GetType().Name, User, exception);
                }
            }
            // Clients.Count here is the number of users with at least one loaded collection, not
            // the number of returns; iLoaded is the return total.
            Log.DebugFormat("TaxWiseImporter initialized.  {0} files for {1} user(s) loaded.", iLoaded, Clients.Count);
        }

        /// <summary>
        /// Loads one system type from one folder and merges the clients into that user's
        /// collection. The first collection loaded for a user is stored as it is, and later loads
        /// add to it. Returns how many clients this call added, and 0 when the loader returns null.
        /// </summary>
        public int Load(string User, string folder, TTaxView23.modConstants.SysType sysType)
        {
            try
            {
                // Loader.Load reads a single system type; a null result is logged and counted as
                // zero clients.
                TTaxClients loadedClients = Loader.Load(folder, sysType);
                if (loadedClients != null)
                {
                    if (debugTaxWise)
                    {
                        Log.DebugFormat("... {0} {1} clients in folder '{2}'", loadedClients.Count, sysType, folder);
                    }
                    // A user who already has a collection keeps it, and the new clients are
                    // appended one by one. After the three business loads, one collection
                    // therefore holds all of that user's corporation, partnership and S
                    // corporation clients.
                    if (this.Clients.ContainsKey(User))
                    {
                        foreach (TTaxClient client in loadedClients)
                        {
                            Clients[User].Add(client);
                        }
                    }
                    else
                    {
                        // The loader's collection object is stored, so later loads for this user
                        // add their clients to it.
                        this.Clients.Add(User, loadedClients);
                    }
                    // Only this call's clients are counted; Initialize adds the counts up for its
                    // summary log line.
                    return loadedClients.Count;
                }
                else
                {
                    Log.DebugFormat("... return from Loader.Load({1}, {0}) is null!", sysType, folder);
                    return 0;
                }
            }
            catch (Exception exception)
            {
                // The message is logged at both error and debug level and rethrown wrapped, with
                // the original as the inner exception. Initialize catches it, logs it again and
                // moves to the next user.
                string msg = "{0} thrown loading {1} data for user {2}: {3}".Formats(exception.GetType().Name, sysType, User, exception);
                Log.Error(msg);
                Log.Debug(msg);
                throw new Exception(msg, exception);
            }
        }

        /// <summary>
        /// Returns the sorted list of return IDs in the import.
        /// </summary>
        /// <returns></returns>
        public List<string> GetReturnList()
        {
            Log.Debug("GetReturnList");
            // Returns null, not an empty list, when nothing was loaded.
            if (!Initialized)
            {
                return null;
            }
            List<string> Rtns = new List<string>();
            // Users is walked rather than Clients, so each client ID gets the prefix of the folder
            // it came from.
            foreach (string User in Users)
            {
                if (Clients.Keys.Contains(User))
                {
                    foreach (TTaxClient client in Clients[User])
                    {
                        // Clients without an ID are left out, as are those whose ID, with dashes
                        // removed, contains nine zeros in a row.
                        if (client.ID != null && !client.ID.Replace("-", "").Contains("000000000"))
                        {
                            string returnID;
                            // With a named user the ID becomes the user, a backslash and the
                            // client ID. For the single empty user the bare client ID is used, and
                            // GetReturn recognises that case by the missing backslash.
                            if (!string.IsNullOrEmpty(User))
                            {
                                returnID = User + _DELIM + client.ID;
                            }
                            else
                            {
                                returnID = client.ID;
                            }
                            Rtns.Add(returnID);
                        }
                    }
                }
            }
            Log.InfoFormat("{0} returns in the return list.", Rtns.Count);
            // Sorted with the default string comparer, so user-prefixed IDs end up grouped by user
            // folder name.
            Rtns.Sort();
            return Rtns;
        }

        /// <summary>
        /// Builds one ImportReturn. It finds the client and turns it into XML, rewrites the forms
        /// in document order, then fixes asset links and hides records before wrapping the document
        /// with its maps. Returns null when nothing is loaded, when the user or client is unknown,
        /// or when the XML cannot be produced or parsed. If the ImportReturn constructor fails, the
        /// error is logged and null is returned as well.
        /// </summary>
        public ImportReturn GetReturn(string returnID)
        {
            Log.DebugFormat("Get Return: {0}", returnID);
            if (!Initialized)
            {
                return null;
            }

            // Get the User and the SSN according to the ID.
            string User = "";
            string SSN = "";
            // An ID such as user1\X splits into user user1 and client ID X; only the first two
            // parts are used. An ID without a backslash belongs to the empty user.
            if (returnID.Contains(_DELIM))
            {
                string[] sParts = returnID.Split(_DELIM);
                User = sParts[0];
                SSN = sParts[1];
            }
            else
            {
                User = "";
                SSN = returnID;
            }

            // Now try to retrieve that client object from the clients data structure
            TTaxClient client = null;
            ImportReturn ret = null;
            ProductTypes returnType = ProductTypes.None;
            // An ID whose user part is not a loaded folder name goes to the else branch at the end
            // and returns null.
            if (Clients.Keys.Contains(User))
            {
                // The first client whose ID matches exactly, dashes included, is taken.
                foreach (TTaxClient C in Clients[User])
                {
                    if (C.ID == SSN)
                    {
                        client = C;
                        break;
                    }
                }
                if (client == null)
                {
                    return null;
                }
                else
                {
                    // Only the individual system maps to Individual. Corporation, partnership and
                    // S corporation clients all become Business, and that choice decides which of
                    // the two switches below handles the forms.
                    returnType = (client.WhichSystem == TTaxView23.modConstants.SysType.Individual) ?
                        ProductTypes.Individual : ProductTypes.Business;
                }
                string xml;
                // Dash-free copy of the client ID. It is passed to ImportReturn and may be
                // replaced by the taxpayer TIN from the main info form.
                var _SSN = client.ID.Replace("-", "");
                try
                {
                    // A failure in ToXML is logged and ends the call with null, as does a parse
                    // failure below.
                    xml = client.ToXML();
                }
                catch (Exception exception)
                {
                    Log.ErrorFormat("{0} thrown reading XML Data from return {1}: {2}", exception.GetType().Name, _SSN, exception);
                    return null;
                }
                XmlDocument retDoc = new XmlDocument();
                try
                {
                    retDoc.LoadXml(xml);
                }
                catch (Exception exception)
                {
                    Log.ErrorFormat("{0} thrown loading XML Data from return {1}: {2}", exception.GetType().Name, _SSN, exception);
                    return null;
                }

                // Build the map structures
                Dictionary<string, Dictionary<string, string>> Maps = new Dictionary<string, Dictionary<string, string>>();
                foreach (string map in _StaticMaps.Keys)
                {
                    Log.DebugFormat("Adding static map: '{0}'", map);
                    // The static dictionaries are added by reference, so every return shares the
                    // same instances.
                    Maps.Add(map, _StaticMaps[map]);
                }

                // Create the VAR map, which holds return-level variables.
                Dictionary<string, string> Variables = new Dictionary<string, string>();
                // VAR is added now, while still empty, and filled in later by the AABF case; its
                // keys start with a dollar sign.
                Maps.Add("VAR", Variables);

                // If we're debugging, then save the return
                if (debugTaxWise)
                {
                    // Saved before any change, so it can be compared with the transformed copies
                    // saved at the end.
                    Util.SaveReturn("TaxWiseReturns", retDoc, returnID);
                }

                // Get the tax type from the return
                var root = (XmlElement)retDoc.SelectSingleNode("/TAXRETURN");
                // A missing TAXTYPE attribute yields an empty string. That matches no tax-type
                // rename map, so FormRename falls back to the product-type and Common maps.
                string sTaxType = root.GetAttribute("TAXTYPE");

                // Placeholders for some fields we need to write that aren't known 
                // until the main business form is read
                string sMainAddress = null;
                string sMainCity = null;
                string sMainState = null;
                string sMainZip = null;

                // Walk through tax forms
                foreach (XmlElement formElement in retDoc.SelectNodes("/TAXRETURN/TAXFORM"))
                {
                    // formName starts as the source code but is overwritten with the
                    // renamed name below. formInstance keeps the source instance.
                    var formName = formElement.GetAttribute("NAME");
                    // Kept from before renaming and used as the instance of the other-expenses
                    // form in the 1065_F case.
                    var formInstance = formElement.GetAttribute("INSTANCEMAJOR");

                    formElement.SetAttribute("TAXTYPE", sTaxType);

                    // Get a sortable form number.
                    // The form number should reflect the ORIGINAL form.
                    var formNumber = FormNameToNumber(formName);
                    if (formNumber > 0)
                    {
                        formElement.SetAttribute("FORM_NUMBER", formNumber);
                    }

                    try
                    {
                        // Rename form if needed.
                        string newFormName = FormRename(formName, sTaxType, returnType);
                        // From here on formName holds the new name. The switches below
                        // therefore match renamed names: business cases use names such as
                        // 1120_BAL_6, while individual cases mostly see the unchanged source
                        // codes. The same source code can become different forms depending on the
                        // return's tax type.
                        if (formName != newFormName)
                        {
                            if (debugTaxWise)
                            {
                                Log.DebugFormat("Renaming form {0} to {1}", formName, newFormName);
                            }
                            // The source name is kept in TW_NAME so the original code stays
                            // available after NAME changes.
                            formElement.SetAttribute("TW_NAME", formName);
                            formElement.SetAttribute("NAME", newFormName);
                            formName = newFormName;
                        }
                        else
                        {
                            if (debugTaxWise)
                            {
                                Log.DebugFormat("Form {0} does not have a new name", formName);
                            }
                        }

                        // change Parent form
                        if (formElement.HasField("PARENTFORM"))
                        {
                            var parentName = formElement.GetFieldData("PARENTFORM");
                            if (debugTaxWise)
                            {
                                Log.DebugFormat("Form {0} has a parent form ({1})", formName, parentName);
                            }

                            // Renamed with this return's tax type and product type, exactly as the
                            // form name itself was.
                            var newParentName = FormRename(parentName, sTaxType, returnType);
                            if (parentName != newParentName)
                            {
                                if (debugTaxWise)
                                {
                                    Log.DebugFormat("Renaming parent form {0} to {1} for {2}", parentName, newParentName, newFormName);
                                }
                                // change field contents, keeping the original in TW_PARENTFORM
                                formElement.SetFieldData("TW_PARENTFORM", parentName);
                                formElement.SetFieldData("PARENTFORM", newParentName);
                                // From here on parentName holds the renamed value, so the
                                // attribute below carries the new name.
                                parentName = newParentName;

                            }
                            else
                            {
                                if (debugTaxWise)
                                {
                                    Log.DebugFormat("Parent Form {0} does not have a new name", parentName);
                                }
                            }

                            // always set attribute
                            formElement.SetAttribute("PARENTFORM", parentName);
                            // The parent instance is copied from the PARENTMULT field into an
                            // attribute. The grandparent branch below writes the same attribute
                            // from the same field.
                            formElement.SetAttribute("PARENTMULT", formElement.GetFieldData("PARENTMULT"));
                        }
                        else
                        {
                            if (debugTaxWise)
                            {
                                Log.DebugFormat("Form {0} does not have a parent form", formName);
                            }
                        }

                        // change grandparent form
                        if (formElement.HasField("GPFORM"))
                        {
                            var gpName = formElement.GetFieldData("GPFORM");
                            if (debugTaxWise)
                            {
                                Log.DebugFormat("Form {0} has a grandparent form ({1})", formName, gpName);
                            }
                            var newGpName = FormRename(gpName, sTaxType, returnType);
                            if (gpName != newGpName)
                            {
                                if (debugTaxWise)
                                {
                                    Log.DebugFormat("Renaming grandparent form {0} to {1} for {2}", gpName, newGpName, newFormName);
                                }
                                // change field contents
                                formElement.SetFieldData("TW_GPFORM", gpName);
                                formElement.SetFieldData("GPFORM", newGpName);
                                gpName = newGpName;
                            }
                            else
                            {
                                if (debugTaxWise)
                                {
                                    Log.DebugFormat("Grandparent Form {0} does not have a new name", gpName);
                                }
                            }

                            // always set attribute
                            formElement.SetAttribute("GPFORM", gpName);
                            formElement.SetAttribute("PARENTMULT", formElement.GetFieldData("PARENTMULT"));
                        }
                        else
                        {
                            if (debugTaxWise)
                            {
                                Log.DebugFormat("Form {0} does not have a grandparent form", formName);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while renaming is logged, and the form is still handled by the
                        // switches below under whatever name formName holds at that point.
                        Log.ErrorFormat("{0} thrown renaming form {1}: {2}", e.GetType().Name, formName, e.Message);
                    }

                    // Becomes false when any row of an additional-dependents worksheet has a
                    // dependent code of 1, 2 or 3. The AABF case then skips its four main-info
                    // dependents, and the AAAE case starts at its fifth row.
                    bool include1040DepRecords = true; // Should main information attach main info dependents?

                    // Scanned afresh for every form, over the whole document, for forms still
                    // named AAAE.
                    XmlNodeList dependentWorksheets = retDoc.SelectNodes("TAXRETURN/TAXFORM [ @NAME='AAAE' ]");
                    Log.DebugFormat("{0} additional dependent worksheets present", dependentWorksheets.Count);
                    if (dependentWorksheets.Count > 0)
                    {
                        for (var i = 0; i < dependentWorksheets.Count; i++)
                        {
                            for (var j = 0; j < ADDLDEP_ROWS; j++)
                            {
                                // The code of row j sits at field 1 + 12j + 8, for example field 9
                                // for the first row and field 21 for the second.
                                var col = 1 + (j * ADDLDEP_COLS);
                                var dependentCodeData = ((XmlElement)dependentWorksheets[i]).GetFieldData(col + ADDLDEP_COL_CODE);
                                if (dependentCodeData != null)
                                {
                                    // Only codes 1, 2 and 3 count; a blank code, 0 or any other
                                    // value leaves the flag as it is.
                                    if (dependentCodeData == "1" ||
                                        dependentCodeData == "2" ||
                                        dependentCodeData == "3")
                                    {
                                        Log.DebugFormat("Dependent worksheeet {0} row {1} has a code of '{2}' - Not processing main info dependents", i + 1, j + 1, dependentCodeData);
                                        // Once false, the flag stays false for this form, since no
                                        // later row can set it back.
                                        include1040DepRecords = false;
                                    }
                                }
                            }
                        }
                    }

                    try
                    {
                        if (returnType == ProductTypes.Individual)
                        {
                            switch (formName)
                            {
                                case "AABF": // "Main Info" record
                                    {
                                        // Preprocess the Main Info record to add a whole bunch of new fields and information
                                        Log.Debug("Preprocessing AABF - Main Info");

                                        #region "Build Taxpayer & Spouse Maps"

                                        // Each TS map sends an owner code to a value. Empty,
                                        // space, NULL, 1, T and t stand for the taxpayer; 2, S and
                                        // s for the spouse; 3, J and j for the joint pair. These
                                        // are the same codes the static TS map uses as keys.
                                        Dictionary<string, string> TSTIN = new Dictionary<string, string>(); // This map handles the taxpayer's and spouse's SSN
                                        Dictionary<string, string> TSFNAME = new Dictionary<string, string>(); // Taxpayer and spouse first names
                                        Dictionary<string, string> TSLNAME = new Dictionary<string, string>(); // Taxpayer and spouse last name
                                        Dictionary<string, string> TSNAME = new Dictionary<string, string>(); // Taxpayer and spouse full name

                                        #endregion "Build Taxpayer & Spouse Maps"

                                        // Everything from here to the catch can fail part way
                                        // through; entries already added to the maps or VAR stay.
                                        try
                                        {
                                            // Extract the name and TIN for taxpayer and spouse, the address
                                            // and the residency states
                                            #region "Add key fields - Id #, Fiscal ends and taxpayer/spouse information"

                                            String taxpayerTIN = null;
                                            String spouseTIN = null;

                                            // Filing status n the applicable major element
                                            XmlAttribute filingStatusAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"26\"]/@DATA");
                                            String filingStatus = null;
                                            if (filingStatusAttrib != null) { filingStatus = filingStatusAttrib.Value; }

                                            #region "SSNs and TINs & mappings"
                                            // TSTIN is used by the output to match a record with a "spouse" group
                                            XmlAttribute taxpayerTINAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"13\"]/@DATA");
                                            XmlAttribute spouseTINAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"15\"]/@DATA");
                                            if (spouseTINAttrib == null) { spouseTINAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"9\"]/@DATA"); }
                                            if (taxpayerTINAttrib != null) { taxpayerTIN = taxpayerTINAttrib.Value.Replace("-", ""); }
                                            if (spouseTINAttrib != null) { spouseTIN = spouseTINAttrib.Value.Replace("-", ""); }
                                            Log.DebugFormat("Adding TINs '{0}' and '{1}'", taxpayerTIN ?? "<null>", spouseTIN ?? "<null>");
                                            // A nine-character taxpayer TIN that differs from the
                                            // client ID replaces _SSN, so the ImportReturn is
                                            // keyed by the TIN on the main info form.
                                            if (!string.IsNullOrEmpty(taxpayerTIN) && (taxpayerTIN.Length == 9) && taxpayerTIN != _SSN)
                                            {
                                                _SSN = taxpayerTIN;
                                            }
                                            // Spouse keys are only added when a spouse TIN exists,
                                            // so for a single filer TSTIN has no 2, S or s entry
                                            // and lookups with those codes find nothing.
                                            if (!string.IsNullOrEmpty(spouseTIN))
                                            {
                                                TSTIN.Add("2", spouseTIN);
                                            }
                                            if (!string.IsNullOrEmpty(spouseTIN))
                                            {
                                                TSTIN.Add("S", spouseTIN);
                                            }
                                            if (!string.IsNullOrEmpty(spouseTIN))
                                            {
                                                TSTIN.Add("s", spouseTIN);
                                            }
                                            #endregion "SSNs and TINs & mappings"

                                            #region "First Names & mappings"
                                            String FirstName = null;
                                            String SpouseFirstName = null;

                                            // First names: the taxpayer's from field 10, the
                                            // spouse's from field 14 or else field 27.
                                            XmlAttribute firstNameAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"10\"]/@DATA");
                                            XmlAttribute spouseFirstNameAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"14\"]/@DATA");
                                            if (spouseFirstNameAttrib == null) { spouseFirstNameAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"27\"]/@DATA"); }
                                            if (firstNameAttrib != null) { FirstName = firstNameAttrib.Value; }
                                            if (spouseFirstNameAttrib != null) { SpouseFirstName = spouseFirstNameAttrib.Value; }
                                            Log.DebugFormat("Adding first names '{0}' and '{1}'", FirstName ?? "<null>", SpouseFirstName ?? "<null>");
                                            if (!string.IsNullOrEmpty(FirstName))
                                            {
                                                // Taxpayer keys are empty, space, 1, T and t. Unlike
                                                // TSLNAME and TSNAME, TSFNAME gets no NULL key.
                                                TSFNAME.Add("", FirstName);
                                            }
                                            if (!string.IsNullOrEmpty(FirstName))
                                            {
                                                TSFNAME.Add(" ", FirstName);
                                            }
                                            if (!string.IsNullOrEmpty(FirstName))
                                            {
                                                TSFNAME.Add("1", FirstName);
                                            }
                                            if (!string.IsNullOrEmpty(FirstName))
                                            {
                                                TSFNAME.Add("T", FirstName);
                                            }
                                            if (!string.IsNullOrEmpty(FirstName))
                                            {
                                                TSFNAME.Add("t", FirstName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseFirstName))
                                            {
                                                TSFNAME.Add("2", SpouseFirstName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseFirstName))
                                            {
                                                TSFNAME.Add("S", SpouseFirstName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseFirstName))
                                            {
                                                TSFNAME.Add("s", SpouseFirstName);
                                            }
                                            #endregion "First Names & mappings"

                                            #region "Middle inits"
                                            String MiddleInit = null;
                                            String SpouseMiddleInit = null;

                                            // Middle initials from fields 99 and 100 are only used
                                            // inside the full names built below; they get no map
                                            // of their own.
                                            XmlAttribute middleInitialAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"99\"]/@DATA");
                                            XmlAttribute spouseMiddleInitAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"100\"]/@DATA");
                                            if (middleInitialAttrib != null) { MiddleInit = middleInitialAttrib.Value; }
                                            if (spouseMiddleInitAttrib != null) { SpouseMiddleInit = spouseMiddleInitAttrib.Value; }
                                            Log.DebugFormat("Middle inits '{0}' and '{1}'", MiddleInit ?? "<null>", SpouseMiddleInit ?? "<null>");
                                            #endregion "Middle inits"

                                            #region "Last names & mappings"
                                            String LastName = null;
                                            String SpouseLastName = null;

                                            // Last names: the taxpayer's from field 11, the
                                            // spouse's from field 16 or else field 144.
                                            XmlAttribute lastNameAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"11\"]/@DATA");
                                            XmlAttribute spouseLastNameAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"16\"]/@DATA");
                                            if (spouseLastNameAttrib == null) { spouseLastNameAttrib = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"144\"]/@DATA"); }
                                            if (lastNameAttrib != null) { LastName = lastNameAttrib.Value; }
                                            if (spouseLastNameAttrib != null) { SpouseLastName = spouseLastNameAttrib.Value; }
                                            // When a spouse TIN exists but no spouse last name was
                                            // found, the spouse is given the taxpayer's last name.
                                            if (string.IsNullOrEmpty(SpouseLastName) && !string.IsNullOrEmpty(spouseTIN))
                                            {
                                                SpouseLastName = LastName;
                                            }
                                            Log.DebugFormat("Adding last names '{0}' and '{1}'", LastName ?? "<null>", SpouseLastName ?? "<null>");
                                            // The taxpayer last-name keys include NULL, which
                                            // TSFNAME lacks.
                                            if (!string.IsNullOrEmpty(LastName))
                                            {
                                                TSLNAME.Add("", LastName);
                                            }
                                            if (!string.IsNullOrEmpty(LastName))
                                            {
                                                TSLNAME.Add(" ", LastName);
                                            }
                                            if (!string.IsNullOrEmpty(LastName))
                                            {
                                                TSLNAME.Add("NULL", LastName);
                                            }
                                            if (!string.IsNullOrEmpty(LastName))
                                            {
                                                TSLNAME.Add("1", LastName);
                                            }
                                            if (!string.IsNullOrEmpty(LastName))
                                            {
                                                TSLNAME.Add("T", LastName);
                                            }
                                            if (!string.IsNullOrEmpty(LastName))
                                            {
                                                TSLNAME.Add("t", LastName);
                                            }
                                            // Spouse last-name keys 2, S and s; after the fallback
                                            // above, they are present whenever a spouse TIN is.
                                            if (!string.IsNullOrEmpty(SpouseLastName))
                                            {
                                                TSLNAME.Add("2", SpouseLastName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseLastName))
                                            {
                                                TSLNAME.Add("S", SpouseLastName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseLastName))
                                            {
                                                TSLNAME.Add("s", SpouseLastName);
                                            }

                                            #endregion "Last names & mappings"

                                            #region "Full Names & mappings"
                                            // Null parts concatenate as empty strings, and one run
                                            // of double spaces is collapsed, so a missing middle
                                            // initial turns First Middle Last into First Last.
                                            // FullName is never empty: with all three parts
                                            // missing it is a single space, so the taxpayer keys
                                            // below are always added.
                                            var FullName = (FirstName + " " + MiddleInit + " " + LastName).Replace("  ", " ");
                                            String SpouseFullName = null;
                                            if (!string.IsNullOrEmpty(spouseTIN))
                                            {
                                                // Built only when there is a spouse TIN; the last
                                                // name falls back to the taxpayer's, then to an
                                                // empty string.
                                                SpouseFullName = (SpouseFirstName + " " + SpouseMiddleInit + " " + (SpouseLastName ?? LastName ?? "")).Replace("  ", " ");
                                            }
                                            Log.DebugFormat("Adding full names '{0}' and '{1}'", FullName ?? "<null>", SpouseFullName ?? "<null>");
                                            if (!string.IsNullOrEmpty(FullName))
                                            {
                                                TSNAME.Add("", FullName);
                                            }
                                            if (!string.IsNullOrEmpty(FullName))
                                            {
                                                TSNAME.Add(" ", FullName);
                                            }
                                            if (!string.IsNullOrEmpty(FullName))
                                            {
                                                TSNAME.Add("NULL", FullName);
                                            }
                                            if (!string.IsNullOrEmpty(FullName))
                                            {
                                                TSNAME.Add("1", FullName);
                                            }
                                            if (!string.IsNullOrEmpty(FullName))
                                            {
                                                TSNAME.Add("T", FullName);
                                            }
                                            if (!string.IsNullOrEmpty(FullName))
                                            {
                                                TSNAME.Add("t", FullName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseFullName))
                                            {
                                                TSNAME.Add("2", SpouseFullName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseFullName))
                                            {
                                                TSNAME.Add("S", SpouseFullName);
                                            }
                                            if (!string.IsNullOrEmpty(SpouseFullName))
                                            {
                                                TSNAME.Add("s", SpouseFullName);
                                            }

                                            // also add based on filing status
                                            if (!string.IsNullOrEmpty(spouseTIN))
                                            {
                                                string taxpayerSpouseFirstName = FirstName + " & " + SpouseFirstName;
                                                string taxpayerSpouseLastName;
                                                string taxpayerSpouseFullName;
                                                // Different last names give First M Last & Spouse M
                                                // SpouseLast. A shared or missing spouse last name
                                                // gives First M & Spouse M Last. In both cases the
                                                // joint last name is the taxpayer's.
                                                if (SpouseLastName != LastName && !string.IsNullOrEmpty(SpouseLastName))
                                                {
                                                    taxpayerSpouseFullName = (FirstName + " " + MiddleInit + " " + LastName + " & " + SpouseFirstName + " " + SpouseMiddleInit + " " + SpouseLastName).Replace("  ", " ");
                                                    taxpayerSpouseLastName = LastName;
                                                }
                                                else
                                                {
                                                    taxpayerSpouseFullName = (FirstName + " " + MiddleInit + " & " + SpouseFirstName + " " + SpouseMiddleInit + " " + LastName).Replace("  ", " ");
                                                    taxpayerSpouseLastName = LastName;
                                                }
                                                // Nine joint entries in all, three in each of the
                                                // name maps.
                                                TSFNAME.Add("3", taxpayerSpouseFirstName);
                                                TSLNAME.Add("3", taxpayerSpouseLastName);
                                                TSNAME.Add("3", taxpayerSpouseFullName);
                                                TSFNAME.Add("J", taxpayerSpouseFirstName);
                                                TSLNAME.Add("J", taxpayerSpouseLastName);
                                                TSNAME.Add("J", taxpayerSpouseFullName);
                                                TSFNAME.Add("j", taxpayerSpouseFirstName);
                                                TSLNAME.Add("j", taxpayerSpouseLastName);
                                                TSNAME.Add("j", taxpayerSpouseFullName);
                                            }
                                            else
                                            {
                                                TSFNAME.Add("3", FirstName);
                                                TSLNAME.Add("3", LastName);
                                                TSNAME.Add("3", FullName);
                                                TSFNAME.Add("J", FirstName);
                                                TSLNAME.Add("J", LastName);
                                                TSNAME.Add("J", FullName);
                                                TSFNAME.Add("j", FirstName);
                                                TSLNAME.Add("j", LastName);
                                                TSNAME.Add("j", FullName);
                                            }
                                            #endregion "Full Names & mappings"

                                            // Save some variables that'll be useful elsewhere
                                            Variables.Add("$FS", filingStatus);
                                            Variables.Add("$TTIN", taxpayerTIN);
                                            Variables.Add("$TNAME", FullName);
                                            Variables.Add("$TFNAME", FirstName);
                                            Variables.Add("$TLNAME", LastName);
                                            Variables.Add("$STIN", spouseTIN);
                                            Variables.Add("$SNAME", SpouseFullName);
                                            Variables.Add("$SFNAME", SpouseFirstName);
                                            Variables.Add("$SLNAME", SpouseLastName);

                                            String mainAddressCareOf = null;
                                            String mailingAddress = null;
                                            String mailingCity = null;
                                            String mailingState = null;
                                            String mailingZip = null;

                                            // Mailing address parts: care-of from field 18, street
                                            // 19, city 20, state 21 and ZIP 22.
                                            XmlAttribute mainAddressCareOfNode = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"18\"]/@DATA");
                                            XmlAttribute mailingAddressNode = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"19\"]/@DATA");
                                            XmlAttribute mailingCityNode = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"20\"]/@DATA");
                                            XmlAttribute mailingStateNode = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"21\"]/@DATA");
                                            XmlAttribute mailingZipCodeNode = (XmlAttribute)formElement.SelectSingleNode("FIELD[@NAME=\"22\"]/@DATA");

                                            if (mainAddressCareOfNode != null)
                                            {
                                                mainAddressCareOf = mainAddressCareOfNode.Value;
                                            }
                                            if (mailingAddressNode != null)
                                            {
                                                mailingAddress = mailingAddressNode.Value;
                                            }
                                            if (mailingCityNode != null)
                                            {
                                                mailingCity = mailingCityNode.Value;
                                            }
                                            if (mailingStateNode != null)
                                            {
                                                mailingState = mailingStateNode.Value;
                                            }
                                            if (mailingZipCodeNode != null)
                                            {
                                                mailingZip = mailingZipCodeNode.Value;
                                            }

                                            // Added even when null, so the five address keys
                                            // always exist once this point is reached.
                                            Variables.Add("$ADDRCO", mainAddressCareOf);
                                            Variables.Add("$ADDR", mailingAddress);
                                            Variables.Add("$CITY", mailingCity);
                                            Variables.Add("$STATE", mailingState);
                                            Variables.Add("$ZIP", mailingZip);

                                            // Resident states of taxpayer and spouse, defaulting to the mailing state
                                            sTResSt = formElement.GetFieldData(85) ?? mailingState;
                                            sSResSt = formElement.GetFieldData(158) ?? sTResSt;
                                            Variables.Add("$TRESST", sTResSt);
                                            Variables.Add("$SRESST", sSResSt);
                                            // The same two states are also stamped on the AABF
                                            // form as TRES and SRES attributes.
                                            formElement.SetAttribute("TRES", sTResSt);
                                            formElement.SetAttribute("SRES", sSResSt);

                                            #endregion "Add key fields - Id #, Fiscal ends and taxpayer/spouse information"
                                        }
                                        catch (Exception exception)
                                        {
                                            // Any failure above is only logged. Whatever was
                                            // already added to the TS maps is kept, and the
                                            // self-reflecting TSTIN entries below are still added.
                                            Log.Warn("Exception thrown attempting to build TS maps:\r\n" + exception.ToString());
                                        }

                                        // Add a TSTIN map (self-reflecting map)
                                        TSTIN.Add("", _SSN);
                                        TSTIN.Add(" ", _SSN);
                                        TSTIN.Add("NULL", _SSN);
                                        TSTIN.Add("1", _SSN);
                                        TSTIN.Add("T", _SSN);
                                        TSTIN.Add("t", _SSN);
                                        TSTIN.Add("3", _SSN);
                                        TSTIN.Add("J", _SSN);
                                        TSTIN.Add("j", _SSN);

                                        // Assign the TS maps to the maps structure
                                        Maps.Add("TSTIN", TSTIN);
                                        Maps.Add("TSFNAME", TSFNAME);
                                        Maps.Add("TSLNAME", TSLNAME);
                                        Maps.Add("TSNAME", TSNAME);

                                        // Runs only when no additional-dependents worksheet row
                                        // carried a dependent code.
                                        if (include1040DepRecords)
                                        {
                                            #region "Extract Taxpayer/Spouse's Dependents"
                                            Log.Debug("Extracting dependents from main info");

                                            // Four main-info dependent slots. Slots 0 to 2 start
                                            // at fields 35, 41 and 47, six fields each, and slot 3
                                            // starts at field 54. The code, care, EIC, credit and
                                            // age fields sit in separate runs indexed by the slot
                                            // number.
                                            for (int iLoop = 0; iLoop < 4; iLoop++)
                                            {
                                                // sDepFirstName collects first and last name for the
                                                // log messages only.
                                                var sDepFirstName = "";
                                                var formId = 0;

                                                // Create a new structure to replace the tax form element
                                                var depForm = retDoc.CreateElement("TAXFORM");

                                                // Get the form ID (child field) where the first name is for the dependent
                                                if (iLoop < 3)
                                                {
                                                    // For example, slot 2 starts at 35 + 12 = 47, so its
                                                    // fields run from 47 for the first name through 52
                                                    // for the months.
                                                    formId = 35 + iLoop * 6;
                                                }
                                                else
                                                {
                                                    formId = 54;
                                                }

                                                // Add the data elements for the dependents...
                                                #region Add the data elements for the dependents

                                                // Using the first dependent row now
                                                var depFirstNameField = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + formId.ToString() + "\"]");

                                                // AppendChild moves the field out of the main info
                                                // form into the new record, so the field no longer
                                                // exists on AABF afterwards. Its NAME attribute is
                                                // then overwritten with a generic column name.
                                                if (depFirstNameField != null)
                                                {
                                                    depForm.AppendChild(depFirstNameField);
                                                    depFirstNameField.SetAttribute("NAME", "FNAME");
                                                    if (depFirstNameField.HasAttribute("DATA"))
                                                    {
                                                        sDepFirstName = depFirstNameField.GetAttribute("DATA");
                                                    }
                                                }

                                                // The remaining fields follow the first name in
                                                // order: last name +1, birth date +2, SSN +3,
                                                // relationship +4 and months +5.
                                                var depLastName = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formId + 1).ToString() + "\"]");
                                                if (depLastName != null)
                                                {
                                                    depForm.AppendChild(depLastName);
                                                    depLastName.SetAttribute("NAME", "LNAME");
                                                    if (depLastName.HasAttribute("DATA"))
                                                    {
                                                        sDepFirstName += " " + depLastName.GetAttribute("DATA");
                                                    }
                                                }

                                                XmlElement depDOB = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formId + 2).ToString() + "\"]");
                                                // Now add the field element, transplanted from the original main form
                                                if (depDOB != null)
                                                {
                                                    depForm.AppendChild(depDOB);
                                                    depDOB.SetAttribute("NAME", "DOB");
                                                }

                                                // Add the SSN
                                                XmlElement depSSN = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formId + 3).ToString() + "\"]");
                                                if (depSSN != null)
                                                {
                                                    depForm.AppendChild(depSSN);
                                                    depSSN.SetAttribute("NAME", "SSN");
                                                }

                                                XmlElement depRelationship = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formId + 4).ToString() + "\"]");
                                                if (depRelationship != null)
                                                {
                                                    depForm.AppendChild(depRelationship);
                                                    depRelationship.SetAttribute("NAME", "RELATIONSHIP");
                                                }

                                                XmlElement depTotalMonths = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formId + 5).ToString() + "\"]");

                                                if (depTotalMonths != null)
                                                {
                                                    depForm.AppendChild(depTotalMonths);
                                                    depTotalMonths.SetAttribute("NAME", "MONTHS");
                                                }

                                                // Dependent Code
                                                XmlElement depCode = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (152 + iLoop).ToString() + "\"]");
                                                if (depCode != null)
                                                {
                                                    depForm.AppendChild(depCode);
                                                    depCode.SetAttribute("NAME", "CODE");
                                                }

                                                XmlElement CareDep = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (170 + iLoop).ToString() + "\"]");
                                                if (CareDep != null)
                                                {
                                                    depForm.AppendChild(CareDep);
                                                    CareDep.SetAttribute("NAME", "DC");
                                                }

                                                XmlElement EICStatus = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (146 + iLoop).ToString() + "\"]");
                                                if (EICStatus != null)
                                                {
                                                    depForm.AppendChild(EICStatus);
                                                    EICStatus.SetAttribute("NAME", "EIC");
                                                }

                                                XmlElement ChildTaxCredit = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (178 + iLoop).ToString() + "\"]");
                                                if (ChildTaxCredit != null)
                                                {
                                                    depForm.AppendChild(ChildTaxCredit);
                                                    ChildTaxCredit.SetAttribute("NAME", "CTC");
                                                }

                                                XmlElement Age;
                                                // The first dependent's age is in field 163, the others follow 174
                                                if (iLoop == 0)
                                                {
                                                    Age = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + "163" + "\"]");
                                                }
                                                else
                                                {
                                                    // Slot 1 reads field 175 and slot 3 field 177.
                                                    Age = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (174 + iLoop).ToString() + "\"]");
                                                }
                                                if (Age != null)
                                                {
                                                    depForm.AppendChild(Age);
                                                    Age.SetAttribute("NAME", "AGE");
                                                }
                                                #endregion Add the data elements for the dependents

                                                // If we added elements to this form...
                                                if (depForm.ChildNodes.Count > 0)
                                                {
                                                    // A missing code field, a code without DATA or a
                                                    // code of 0 makes the record NonDependent; any other
                                                    // code makes it a Dependent.
                                                    if (depCode == null || !depCode.HasAttribute("DATA") || depCode.GetAttribute("DATA") == "0")
                                                    {
                                                        Log.DebugFormat("Adding non-dependent {0}", sDepFirstName);
                                                        depForm.SetAttribute("NAME", "NonDependent");
                                                    }
                                                    else
                                                    {
                                                        Log.DebugFormat("Adding dependent {0}", sDepFirstName);
                                                        depForm.SetAttribute("NAME", "Dependent");
                                                    }
                                                    // Add the form and instance major attributes
                                                    depForm.SetAttribute("FORM", "AABF");
                                                    // FORM records the source form, and INSTANCEMAJOR
                                                    // the slot index from 0 to 3.
                                                    depForm.SetAttribute("INSTANCEMAJOR", iLoop.ToString());

                                                    // The record is appended to the root, after every
                                                    // form already in the document.
                                                    formElement.ParentNode.AppendChild(depForm);
                                                }
                                            }
                                            #endregion "Extract Taxpayer/Spouse's Dependents"
                                        }

                                        // Field 98 chooses which related form supplies the three
                                        // PEI fields: 0 uses AABE, 1 uses AABH and 2 uses AABK.
                                        // Any other value, or no such form found, ends the AABF
                                        // case here, with everything above already done.
                                        XmlElement parentForm = null;
                                        String parentFormName = formElement.GetFieldData("98");
                                        switch (parentFormName)
                                        {
                                            case "0":
                                                parentForm = retDoc.GetForm("AABE");
                                                break;
                                            case "1":
                                                parentForm = retDoc.GetForm("AABH");
                                                break;
                                            case "2":
                                                parentForm = retDoc.GetForm("AABK");
                                                break;
                                        }

                                        // Stop processing AABF if no RCF
                                        if (parentForm == null)
                                        {
                                            break;
                                        }

                                        // Fields 344, 345 and 346 of that form are copied onto
                                        // AABF as PEI_RTN, PEI_DAN and PEI_chkOrSav, each only
                                        // when it is not blank.
                                        String RCF_taxpayerSSN = parentForm.GetFieldData("344");
                                        String RCF_wentToFileAgent = parentForm.GetFieldData("345");
                                        String RCF_filingStatus = parentForm.GetFieldData("346");

                                        if (!RCF_taxpayerSSN.IsEmptyOrWhitespace())
                                        {
                                            formElement.SetFieldData("PEI_RTN", RCF_taxpayerSSN);
                                        }
                                        if (!RCF_wentToFileAgent.IsEmptyOrWhitespace())
                                        {
                                            formElement.SetFieldData("PEI_DAN", RCF_wentToFileAgent);
                                        }
                                        if (!RCF_filingStatus.IsEmptyOrWhitespace())
                                        {
                                            formElement.SetFieldData("PEI_chkOrSav", RCF_filingStatus);
                                        }

                                        break;
                                    }
                                case "AAAE": // Additional Dependents
                                    {
                                        // Process a dependent worksheet form.  Extract up to ADDLDEP_ROWS (50) dependents,
                                        // each row into its own dependent record.
                                        Log.Debug("Preprocessing AAAE - Additional Dependents worksheet");

                                        // When the worksheet carried dependent codes, the
                                        // main-info dependents were skipped and the worksheet
                                        // starts at row index 4, leaving its first four rows
                                        // unread. Otherwise every row is read.
                                        var p = (include1040DepRecords ? 0 : 4);

                                        Log.DebugFormat("Extracting dependents from additional dependents worksheet, starting on row {0}", p + 1);

                                        for (var j = p; j < ADDLDEP_ROWS; j++)
                                        {
                                            // Create a new structure to replace the tax form element
                                            var depFirstName = "";
                                            var depForm = retDoc.CreateElement("TAXFORM");

                                            // Get the form ID (child field) where the first name is for the dependent
                                            var formID = 1 + (j * ADDLDEP_COLS);

                                            // Add the data elements for the dependents
                                            #region Add the data elements for the dependents

                                            // Using the first dependent row now
                                            var depFirstNameField = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + formID + "\"]");
                                            // Each field found is moved into the new record and
                                            // renamed, so the worksheet loses it.
                                            if (depFirstNameField != null)
                                            {
                                                // Append the more specific node to the new element
                                                depForm.AppendChild(depFirstNameField);
                                                depFirstNameField.SetAttribute("NAME", "FNAME");
                                                if (depFirstNameField.HasAttribute("DATA"))
                                                {
                                                    depFirstName = depFirstNameField.GetAttribute("DATA");
                                                }
                                            }

                                            // Column offsets come from the ADDLDEP_COL constants:
                                            // last name +1, name control +2, birth date +3, age
                                            // +4, SSN +5, relationship +6, months +7, code +8 and
                                            // credit +9.
                                            var depLastName = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_LNAM) + "\"]");
                                            if (depLastName != null)
                                            {
                                                depForm.AppendChild(depLastName);
                                                depLastName.SetAttribute("NAME", "LNAME");
                                                if (depLastName.HasAttribute("DATA"))
                                                {
                                                    depFirstName += " " + depLastName.GetAttribute("DATA");
                                                }
                                            }

                                            XmlElement depNameControl = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_CTRL) + "\"]");
                                            if (depNameControl != null)
                                            {
                                                depForm.AppendChild(depNameControl);
                                                depNameControl.SetAttribute("NAME", "NameControl");
                                            }

                                            XmlElement depDOB = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_DOB) + "\"]");
                                            // Now add the field element, transplanted from the original main form
                                            if (depDOB != null)
                                            {
                                                depForm.AppendChild(depDOB);
                                                depDOB.SetAttribute("NAME", "DOB");
                                            }
                                            XmlElement depAge = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_AGE) + "\"]");
                                            if (depAge != null)
                                            {
                                                depForm.AppendChild(depAge);
                                                depAge.SetAttribute("NAME", "AGE");
                                            }

                                            // Add the SSN
                                            XmlElement depSSN = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_SSN) + "\"]");
                                            if (depSSN != null)
                                            {
                                                depForm.AppendChild(depSSN);
                                                depSSN.SetAttribute("NAME", "SSN");
                                            }

                                            XmlElement depRelationship = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_REL) + "\"]");
                                            if (depRelationship != null)
                                            {
                                                depForm.AppendChild(depRelationship);
                                                depRelationship.SetAttribute("NAME", "RELATIONSHIP");
                                            }

                                            XmlElement depTotalMonths = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_MON) + "\"]");

                                            if (depTotalMonths != null)
                                            {
                                                depForm.AppendChild(depTotalMonths);
                                                depTotalMonths.SetAttribute("NAME", "MONTHS");
                                            }

                                            // Dependent Code
                                            XmlElement depCode = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_CODE) + "\"]");
                                            if (depCode != null)
                                            {
                                                depForm.AppendChild(depCode);
                                                depCode.SetAttribute("NAME", "CODE");
                                            }

                                            XmlElement ChildTaxCredit = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (formID + ADDLDEP_COL_CTC) + "\"]");
                                            if (ChildTaxCredit != null)
                                            {
                                                depForm.AppendChild(ChildTaxCredit);
                                                ChildTaxCredit.SetAttribute("NAME", "CTC");
                                            }

                                            #endregion Add the data elements for the dependents

                                            // Append the new dependent record with a type of dependent, and then go to the next record.

                                            if (depForm.ChildNodes.Count > 0)
                                            {
                                                // Same Dependent and NonDependent rule as for the
                                                // main-info slots.
                                                if (depCode == null || !depCode.HasAttribute("DATA") || depCode.GetAttribute("DATA") == "0")
                                                {
                                                    Log.DebugFormat("Adding non-dependent {0}", depFirstName);
                                                    depForm.SetAttribute("NAME", "NonDependent");
                                                }
                                                else
                                                {
                                                    Log.DebugFormat("Adding dependent {0}", depFirstName);
                                                    depForm.SetAttribute("NAME", "Dependent");
                                                }
                                                // Add the form and instance major attributes
                                                depForm.SetAttribute("FORM", "AAAE");
                                                // INSTANCEMAJOR is the worksheet row index, from 0
                                                // to 49.
                                                depForm.SetAttribute("INSTANCEMAJOR", j.ToString());

                                                formElement.ParentNode.AppendChild(depForm);
                                            }
                                        }
                                        // The worksheet itself stays in the document, minus the
                                        // moved fields, and is marked through Util.MAPPED_ATTRIB.
                                        formElement.SetAttribute(Util.MAPPED_ATTRIB, "Addl Dep");
                                        break;
                                    }
                                // AACB in an individual return: payer and amount pairs become
                                // general 1099I and 1099D records, and the AACB form itself is
                                // kept.
                                case "AACB":
                                    {
                                        // Interest payers: split each payer/amount pair into its own 1099I record
                                        for (var i = 0; i < 6; i++)
                                        {
                                            // some items will come up blank
                                            XmlElement payer = null;
                                            XmlElement amount = null;

                                            // Interest pairs sit at fields 10 and 11, 12 and 13,
                                            // and so on up to 20 and 21.
                                            payer = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 2) + 10) + "\"]");
                                            amount = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 2) + 11) + "\"]");

                                            // A payer without its amount, or an amount without its
                                            // payer, stays on the AACB form.
                                            if (payer != null && amount != null)
                                            {
                                                var depForm = retDoc.CreateElement("TAXFORM");

                                                // Append the more specific node to the new element
                                                depForm.AppendChild(payer);
                                                payer.SetAttribute("NAME", "Payer");

                                                depForm.AppendChild(amount);
                                                amount.SetAttribute("NAME", "NetAmount");

                                                // Each record is marked GENERAL T; its fields are
                                                // renamed Payer and NetAmount.
                                                depForm.SetAttribute("GENERAL", "T");
                                                depForm.SetAttribute("NAME", "1099I");

                                                formElement.ParentNode.AppendChild(depForm);
                                            }
                                        }
                                        // Dividend payers: split each payer/amount pair into its own 1099D record
                                        for (var i = 0; i < 10; i++)
                                        {
                                            // some items will come up blank
                                            XmlElement payer = null;
                                            XmlElement amount = null;

                                            // Dividend pairs sit at fields 32 and 33 up to 50 and
                                            // 51; the amount is renamed Ordinary.
                                            payer = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 2) + 32) + "\"]");
                                            amount = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 2) + 33) + "\"]");

                                            if (payer != null && amount != null)
                                            {
                                                var depForm = retDoc.CreateElement("TAXFORM");

                                                // Append the more specific node to the new element
                                                depForm.AppendChild(payer);
                                                payer.SetAttribute("NAME", "Payer");

                                                depForm.AppendChild(amount);
                                                amount.SetAttribute("NAME", "Ordinary");

                                                depForm.SetAttribute("GENERAL", "T");
                                                depForm.SetAttribute("NAME", "1099D");

                                                formElement.ParentNode.AppendChild(depForm);
                                            }
                                        }
                                        break;
                                    }
                                case "AAAK": // Schedule B Interest statement
                                    {
                                        Log.Debug("Preprocessing AAAK - Schedule B Interest Statement");
                                        // Per-row values, reset at the start of each row. A
                                        // missing field or failed parse leaves 0, because TryParse
                                        // sets its out value to zero on failure.
                                        decimal vgGross;
                                        decimal vgStateEFCustodial;
                                        decimal vgAMTPAB;
                                        decimal vgFedWithheld;
                                        decimal vgNAEOBAmount;
                                        decimal vgEarlyPenalty;

                                        string vgNAEOB;
                                        // Fifty rows of ten fields: row i uses fields 10i + 1 to
                                        // 10i + 10, so row 2 runs from 21 to 30.
                                        for (var i = 0; i < ADDLDEP_ROWS; i++)
                                        {
                                            vgGross = 0; vgStateEFCustodial = 0; vgAMTPAB = 0; vgFedWithheld = 0; vgNAEOBAmount = 0; vgEarlyPenalty = 0;
                                            vgNAEOB = "";
                                            // Create a new structure to replace the tax form element
                                            var depForm = retDoc.CreateElement("TAXFORM");
                                            // Payer's Name
                                            XmlElement IntPayerName = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 1) + "\"]");
                                            if (IntPayerName != null)
                                            {
                                                depForm.AppendChild(IntPayerName);
                                                IntPayerName.SetAttribute("NAME", "Payer");
                                            }
                                            // Amount
                                            XmlElement IntAmount = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 2) + "\"]");
                                            if (IntAmount != null)
                                            {

                                                depForm.AppendChild(IntAmount);
                                                IntAmount.SetAttribute("NAME", "Amount");
                                                // The record is marked general only when the amount
                                                // field exists; the amount at +2 becomes the gross.
                                                depForm.SetAttribute("GENERAL", "T");
                                                decimal.TryParse(IntAmount.GetAttribute("DATA"), out vgGross);
                                            }
                                            // Tax Saved Jacket
                                            XmlElement IntTSJ = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 3) + "\"]");
                                            if (IntTSJ != null)
                                            {
                                                depForm.AppendChild(IntTSJ);
                                                IntTSJ.SetAttribute("NAME", "TSJ");
                                            }
                                            // State EF Exempt Amount/Custodial
                                            XmlElement IntStateEFCustodial = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 5) + "\"]");
                                            if (IntStateEFCustodial != null)
                                            {
                                                depForm.AppendChild(IntStateEFCustodial);
                                                IntStateEFCustodial.SetAttribute("NAME", "StateAdjAmount");
                                                decimal.TryParse(IntStateEFCustodial.GetAttribute("DATA"), out vgStateEFCustodial);
                                            }
                                            // Plus or Minus with State EF Exempt Amount/Custodial
                                            XmlElement IntStateEFCustodialPM = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 4) + "\"]");
                                            if (IntStateEFCustodialPM != null)
                                            {
                                                depForm.AppendChild(IntStateEFCustodialPM);
                                                IntStateEFCustodialPM.SetAttribute("NAME", "StateAdjPlusMinus");
                                                if (IntStateEFCustodialPM.GetAttribute("DATA") == "-")
                                                {
                                                    // Negate custodial interest
                                                    vgStateEFCustodial = -vgStateEFCustodial;
                                                }
                                            }
                                            // NAEOB
                                            XmlElement IntNAEOB = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 6) + "\"]");
                                            if (IntNAEOB != null)
                                            {
                                                depForm.AppendChild(IntNAEOB);
                                                IntNAEOB.SetAttribute("NAME", "NAEOB");
                                                if (IntNAEOB.HasAttribute("DATA"))
                                                {
                                                    vgNAEOB = IntNAEOB.GetAttribute("DATA");
                                                }
                                                // E marks tax-exempt interest and gets no attribute
                                                // of its own, while N, A, O and B set NOMINEE,
                                                // ACCRUED, OID and ABP. Any other value, including a
                                                // field without DATA, is logged and otherwise
                                                // ignored.
                                                switch (vgNAEOB)
                                                {
                                                    case "E":
                                                        break;
                                                    case "N":
                                                        depForm.SetAttribute("NOMINEE", "T");
                                                        break;
                                                    case "A":
                                                        depForm.SetAttribute("ACCRUED", "T");
                                                        break;
                                                    case "O":
                                                        depForm.SetAttribute("OID", "T");
                                                        break;
                                                    case "B":
                                                        depForm.SetAttribute("ABP", "T");
                                                        break;
                                                    default:
                                                        Log.WarnFormat("Ubnknown NAEOB type processing interest record {0}: {1}", i, IntNAEOB.GetAttribute("DATA"));
                                                        break;
                                                }
                                            }
                                            // Accrued/Premium/OID Adjustment
                                            XmlElement IntNAEOBAmount = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 7) + "\"]");
                                            if (IntNAEOBAmount != null)
                                            {
                                                depForm.AppendChild(IntNAEOBAmount);
                                                IntNAEOBAmount.SetAttribute("NAME", "NAEOBAmount");
                                                // The +7 amount goes into vgNAEOBAmount and the
                                                // +8 amount into vgAMTPAB. Those two
                                                // variables feed the NetAmount test and
                                                // TaxExemptInterest below.
                                                decimal.TryParse(IntNAEOBAmount.GetAttribute("DATA"), out vgNAEOBAmount);
                                            }
                                            // State EF Exempt Amount/AMTPAB
                                            XmlElement IntStateEFAMTPAB = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 8) + "\"]");
                                            if (IntStateEFAMTPAB != null)
                                            {
                                                depForm.AppendChild(IntStateEFAMTPAB);
                                                IntStateEFAMTPAB.SetAttribute("NAME", "AMTPAB");
                                                decimal.TryParse(IntStateEFAMTPAB.GetAttribute("DATA"), out vgAMTPAB);
                                            }
                                            // State EF Exempt Amount/Early Withdrawal Penalty
                                            XmlElement IntEarlyWithdrawalPenalty = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 9) + "\"]");
                                            if (IntEarlyWithdrawalPenalty != null)
                                            {
                                                depForm.AppendChild(IntEarlyWithdrawalPenalty);
                                                IntEarlyWithdrawalPenalty.SetAttribute("NAME", "EarlyPenalty");
                                                decimal.TryParse(IntEarlyWithdrawalPenalty.GetAttribute("DATA"), out vgEarlyPenalty);
                                            }
                                            // Federal withholding
                                            XmlElement IntFedWithheld = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 10) + 10) + "\"]");
                                            if (IntFedWithheld != null)
                                            {
                                                depForm.AppendChild(IntFedWithheld);
                                                IntFedWithheld.SetAttribute("NAME", "FedWithheld");
                                                decimal.TryParse(IntFedWithheld.GetAttribute("DATA"), out vgFedWithheld);
                                            }
                                            // Add an element to properly calculate total interest
                                            if (depForm.ChildNodes.Count > 0)
                                            {
                                                // NetAmount, set to the full gross, is added only
                                                // when gross minus the +7 and +8 amounts is not
                                                // zero. For example, gross 100 with 20 at +7 gives
                                                // 80 and a NetAmount of 100; gross 50 with 50 at +7
                                                // gives 0 and no NetAmount.
                                                if ((vgGross - vgNAEOBAmount - vgAMTPAB) != 0)
                                                {
                                                    var NetAmount = retDoc.CreateElement("FIELD");
                                                    NetAmount.SetAttribute("NAME", "NetAmount");
                                                    NetAmount.SetAttribute("DATA", vgGross.ToString());
                                                    depForm.AppendChild(NetAmount);
                                                }
                                                // For E rows the +7 amount is also reported as
                                                // TaxExemptInterest.
                                                if (vgNAEOB == "E")
                                                {
                                                    var TaxExemptInterest = retDoc.CreateElement("FIELD");
                                                    TaxExemptInterest.SetAttribute("NAME", "TaxExemptInterest");
                                                    TaxExemptInterest.SetAttribute("DATA", vgNAEOBAmount.ToString());
                                                    depForm.AppendChild(TaxExemptInterest);
                                                }
                                                // A minus-signed state amount is reported as its
                                                // positive value, so -30 becomes StateExemptInterest
                                                // 30; a plus-signed amount adds nothing.
                                                if (vgStateEFCustodial < 0)
                                                {
                                                    var StateExemptInterest = retDoc.CreateElement("FIELD");
                                                    StateExemptInterest.SetAttribute("NAME", "StateExemptInterest");
                                                    StateExemptInterest.SetAttribute("DATA", (-vgStateEFCustodial).ToString());
                                                    depForm.AppendChild(StateExemptInterest);
                                                }

                                                // Every row with at least one field becomes a 1099I
                                                // record, even one without a payer.
                                                depForm.SetAttribute("NAME", "1099I");

                                                formElement.ParentNode.AppendChild(depForm);
                                            }
                                        }
                                        // Remove the form because the individual records were copied to the parent
                                        formElement.ParentNode.RemoveChild(formElement);
                                        break;
                                    }
                                case "AAAL": // Schedule B Dividend statement
                                    {
                                        Log.Debug("Preprocessing AAAL - Schedule B Dividend Statement");
                                        decimal vgAmount;
                                        // Fifty rows of thirteen fields: row i uses fields 13i + 1
                                        // to 13i + 13.
                                        for (var i = 0; i < ADDLDEP_ROWS; i++)
                                        {
                                            // vgAmount only ever holds the signed state amount of
                                            // the current row.
                                            vgAmount = 0;
                                            // Create a new structure to replace the tax form element
                                            var depForm = retDoc.CreateElement("TAXFORM");
                                            // Payer
                                            XmlElement DivPayerName = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 1) + "\"]");
                                            if (DivPayerName != null)
                                            {
                                                // A payer containing FROM K-1, in any letter case,
                                                // skips the row. Its fields are not moved, so they
                                                // disappear with the worksheet when it is removed
                                                // below.
                                                if (DivPayerName.GetAttribute("DATA").ToUpper().Contains("FROM K-1"))
                                                {
                                                    continue;
                                                }
                                                depForm.AppendChild(DivPayerName);
                                                DivPayerName.SetAttribute("NAME", "Payer");
                                            }

                                            // Box 1a
                                            XmlElement DivAmount = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 2) + "\"]");
                                            if (DivAmount != null)
                                            {
                                                depForm.AppendChild(DivAmount);
                                                DivAmount.SetAttribute("NAME", "Ordinary");
                                            }

                                            // Box 1b     
                                            XmlElement DivQualified = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 3) + "\"]");
                                            if (DivQualified != null)
                                            {
                                                depForm.AppendChild(DivQualified);
                                                DivQualified.SetAttribute("NAME", "Qualified");
                                            }

                                            // TSJ
                                            XmlElement DivTSJ = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 4) + "\"]");
                                            if (DivTSJ != null)
                                            {
                                                depForm.AppendChild(DivTSJ);
                                                DivTSJ.SetAttribute("NAME", "TSJ");
                                            }

                                            XmlElement DivStateExemptInterest = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 6) + "\"]");
                                            if (DivStateExemptInterest != null)
                                            {
                                                depForm.AppendChild(DivStateExemptInterest);
                                                DivStateExemptInterest.SetAttribute("NAME", "StateAdjAmount");
                                                decimal.TryParse(DivStateExemptInterest.GetAttribute("DATA"), out vgAmount);
                                            }

                                            // Same order as for interest: the state amount at +6
                                            // is parsed before the sign at +5 is applied.
                                            XmlElement DivPM = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 5) + "\"]");
                                            if (DivPM != null)
                                            {
                                                depForm.AppendChild(DivPM);
                                                DivPM.SetAttribute("NAME", "StateAdjPlusMinus");
                                                if (DivPM.GetAttribute("DATA") == "-")
                                                {
                                                    vgAmount = -vgAmount;
                                                }
                                            }

                                            // Nominee
                                            XmlElement DivNominee = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 7) + "\"]");
                                            if (DivNominee != null)
                                            {
                                                depForm.AppendChild(DivNominee);
                                                DivNominee.SetAttribute("NAME", "Nominee");
                                                String vgNominee = "";
                                                if (DivNominee.HasAttribute("DATA"))
                                                {
                                                    vgNominee = DivNominee.GetAttribute("DATA");
                                                }
                                                // Only N marks a nominee; records without that mark
                                                // get NOMINEE F once the row is built.
                                                if (vgNominee == "N")
                                                {
                                                    depForm.SetAttribute("NOMINEE", "T");
                                                }
                                            }

                                            // +8 to +13 move over as CapGain, 1250, 28pct,
                                            // FedWithheld, ExemptIntDiv and AMTPAB without any
                                            // calculation.
                                            XmlElement DivCapGain = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 8) + "\"]");
                                            if (DivCapGain != null)
                                            {
                                                depForm.AppendChild(DivCapGain);
                                                DivCapGain.SetAttribute("NAME", "CapGain");
                                            }

                                            XmlElement dDiv1250 = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 9) + "\"]");
                                            if (dDiv1250 != null)
                                            {
                                                depForm.AppendChild(dDiv1250);
                                                dDiv1250.SetAttribute("NAME", "1250");
                                            }

                                            XmlElement Div28pct = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 10) + "\"]");
                                            if (Div28pct != null)
                                            {
                                                depForm.AppendChild(Div28pct);
                                                Div28pct.SetAttribute("NAME", "28pct");
                                            }

                                            XmlElement DivFedWithheld = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 11) + "\"]");
                                            if (DivFedWithheld != null)
                                            {
                                                depForm.AppendChild(DivFedWithheld);
                                                DivFedWithheld.SetAttribute("NAME", "FedWithheld");
                                            }

                                            XmlElement DivForeignTaxPaid = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 12) + "\"]");
                                            if (DivForeignTaxPaid != null)
                                            {
                                                depForm.AppendChild(DivForeignTaxPaid);
                                                DivForeignTaxPaid.SetAttribute("NAME", "ExemptIntDiv");
                                            }

                                            XmlElement DivAMTPAB = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 13) + 13) + "\"]");
                                            if (DivAMTPAB != null)
                                            {
                                                depForm.AppendChild(DivAMTPAB);
                                                DivAMTPAB.SetAttribute("NAME", "AMTPAB");
                                            }

                                            if (depForm.ChildNodes.Count > 0)
                                            {
                                                // A minus-signed state amount is added as a positive
                                                // StateExemptInterest field, as for interest.
                                                if (vgAmount < 0)
                                                {
                                                    // Add the state exempt amount
                                                    var StateExemptInterest = retDoc.CreateElement("FIELD");
                                                    StateExemptInterest.SetAttribute("NAME", "StateExemptInterest");
                                                    StateExemptInterest.SetAttribute("DATA", (-vgAmount).ToString());
                                                    depForm.AppendChild(StateExemptInterest);

                                                }
                                                if (!depForm.HasAttribute("NOMINEE"))
                                                {
                                                    depForm.SetAttribute("NOMINEE", "F");
                                                }

                                                depForm.SetAttribute("NAME", "1099D");

                                                formElement.ParentNode.AppendChild(depForm);
                                            }
                                        }
                                        // Remove the form because the individual records were copied to the parent
                                        formElement.ParentNode.RemoveChild(formElement);
                                        break;
                                    }
                                case "AAHC": // Schedule B Interest from seller financed mortgages
                                    {
                                        Log.Debug("Preprocessing AAHC - Schedule B Interest from Seller Financed Mortgages");
                                        // Twenty-five rows of seven fields starting at field 3:
                                        // row i uses fields 7i + 3 to 7i + 9.
                                        for (var i = 0; i < 25; i++)
                                        {
                                            // Create a new structure to replace the tax form element
                                            var SellerFinancedForm = retDoc.CreateElement("TAXFORM");
                                            XmlElement SellerFinancedPayer = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 3) + "\"]");
                                            if (SellerFinancedPayer != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedPayer);
                                                SellerFinancedPayer.SetAttribute("NAME", "Payer");
                                            }

                                            XmlElement SellerFinancedPayerAddress = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 4) + "\"]");
                                            if (SellerFinancedPayerAddress != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedPayerAddress);
                                                SellerFinancedPayerAddress.SetAttribute("NAME", "Address");
                                            }

                                            XmlElement SellerFinancedPayerAddressZip = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 5) + "\"]");
                                            if (SellerFinancedPayerAddressZip != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedPayerAddressZip);
                                                SellerFinancedPayerAddressZip.SetAttribute("NAME", "Zip");
                                            }

                                            XmlElement SellerFinancedPayerAddressCity = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 6) + "\"]");
                                            if (SellerFinancedPayerAddressCity != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedPayerAddressCity);
                                                SellerFinancedPayerAddressCity.SetAttribute("NAME", "City");
                                            }

                                            XmlElement SellerFinancedPayerAddressState = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 7) + "\"]");
                                            if (SellerFinancedPayerAddressState != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedPayerAddressState);
                                                SellerFinancedPayerAddressState.SetAttribute("NAME", "State");
                                            }

                                            XmlElement SellerFinancedPayerTin = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 8) + "\"]");
                                            if (SellerFinancedPayerTin != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedPayerTin);
                                                SellerFinancedPayerTin.SetAttribute("NAME", "TIN");
                                            }

                                            XmlElement SellerFinancedAmount = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 9) + "\"]");
                                            if (SellerFinancedAmount != null)
                                            {
                                                SellerFinancedForm.AppendChild(SellerFinancedAmount);
                                                SellerFinancedAmount.SetAttribute("NAME", "Amount");
                                            }

                                            // Rows with any field become 1099I-SFM records; the
                                            // source form is removed once all rows are done.
                                            if (SellerFinancedForm.ChildNodes.Count > 0)
                                            {
                                                SellerFinancedForm.SetAttribute("NAME", "1099I-SFM");
                                                formElement.ParentNode.AppendChild(SellerFinancedForm);
                                            }
                                        }

                                        formElement.ParentNode.RemoveChild(formElement);
                                        break;
                                    }
                                // Field 24 equal to 2 picks the spouse's resident state, and
                                // anything else the taxpayer's; field 1 is the record's own state.
                                // A matching or blank state marks the record resident in the
                                // chosen state, and any other state marks it nonresident in that
                                // state. The chosen states are the ones the AABF case set.
                                case "AACC":
                                    {
                                        // Mark the record as resident or nonresident
                                        var ownerIndicator = formElement.GetFieldData(24);
                                        var resstate = formElement.GetFieldData(1);
                                        var desiredstate = ownerIndicator == "2" ? sSResSt : sTResSt;
                                        if (resstate == desiredstate || resstate.IsEmptyOrWhitespace())
                                        {
                                            formElement.SetAttribute("RES", desiredstate);
                                        }
                                        else
                                        {
                                            formElement.SetAttribute("NONRES", resstate);
                                        }
                                        break;
                                    }
                                // AACE only logs here; it gets no rewriting.
                                case "AACE":
                                    Log.Debug("Preprocessing AACE - Schedule D Page 1");
                                    break;
                                case "AAAN": // Schedule D short term statement
                                    {
                                        Log.Debug("Preprocessing AAAN - Sched D Short Term Statement");
                                        // Fifty rows of seven fields from field 1. Rows with data
                                        // become SCHED_D_STM records with a blank code, and the
                                        // statement form stays in the document minus the moved
                                        // fields.
                                        for (var i = 0; i < ADDLDEP_ROWS; i++)
                                        {
                                            var stmForm = retDoc.CreateElement("TAXFORM");
                                            var Description = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 1) + "\"]");
                                            if (Description != null)
                                            {
                                                stmForm.AppendChild(Description);
                                                Description.SetAttribute("NAME", "Description");
                                            }
                                            var DateAcquired = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 2) + "\"]");
                                            if (DateAcquired != null)
                                            {
                                                stmForm.AppendChild(DateAcquired);
                                                DateAcquired.SetAttribute("NAME", "DateAcquired");
                                            }
                                            var DateSold = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 3) + "\"]");
                                            if (DateSold != null)
                                            {
                                                stmForm.AppendChild(DateSold);
                                                DateSold.SetAttribute("NAME", "DateSold");
                                            }
                                            var SalesPrice = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 4) + "\"]");
                                            if (SalesPrice != null)
                                            {
                                                stmForm.AppendChild(SalesPrice);
                                                SalesPrice.SetAttribute("NAME", "SalesPrice");
                                            }
                                            var CostOrBasis = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 5) + "\"]");
                                            if (CostOrBasis != null)
                                            {
                                                stmForm.AppendChild(CostOrBasis);
                                                CostOrBasis.SetAttribute("NAME", "CostOrBasis");
                                            }
                                            var TSJ = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 7) + 6) + "\"]");
                                            if (TSJ != null)
                                            {
                                                stmForm.AppendChild(TSJ);
                                                TSJ.SetAttribute("NAME", "TSJ");
                                            }
                                            if (stmForm.ChildNodes.Count > 0)
                                            {
                                                stmForm.SetAttribute("NAME", "SCHED_D_STM");
                                                stmForm.SetAttribute("Code", " ");
                                                formElement.ParentNode.AppendChild(stmForm);
                                            }
                                        }
                                        break;
                                    }
                                // Fifty rows of eight fields from field 1. The code starts as B
                                // and becomes F when the +7 field has DATA.
                                case "AAAO": // Schedule D long term statement
                                    {
                                        Log.Debug("Preprocessing AAAO - Sched D Long Term Statement");
                                        for (var i = 0; i < ADDLDEP_ROWS; i++)
                                        {
                                            var code = "B";
                                            var ltmForm = retDoc.CreateElement("TAXFORM");
                                            var Description = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 1) + "\"]");
                                            if (Description != null)
                                            {
                                                ltmForm.AppendChild(Description);
                                                Description.SetAttribute("NAME", "Description");
                                            }
                                            var DateAcquired = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 2) + "\"]");
                                            if (DateAcquired != null)
                                            {
                                                ltmForm.AppendChild(DateAcquired);
                                                DateAcquired.SetAttribute("NAME", "DateAcquired");
                                            }
                                            var DateSold = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 3) + "\"]");
                                            if (DateSold != null)
                                            {
                                                ltmForm.AppendChild(DateSold);
                                                DateSold.SetAttribute("NAME", "DateSold");
                                            }
                                            var SalesPrice = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 4) + "\"]");
                                            if (SalesPrice != null)
                                            {
                                                ltmForm.AppendChild(SalesPrice);
                                                SalesPrice.SetAttribute("NAME", "SalesPrice");
                                            }
                                            var CostOrBasis = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 5) + "\"]");
                                            if (CostOrBasis != null)
                                            {
                                                ltmForm.AppendChild(CostOrBasis);
                                                CostOrBasis.SetAttribute("NAME", "CostOrBasis");
                                            }
                                            var TSJ = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 6) + "\"]");
                                            if (TSJ != null)
                                            {
                                                ltmForm.AppendChild(TSJ);
                                                TSJ.SetAttribute("NAME", "TSJ");
                                            }
                                            var Rate28Pct = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + ((i * 8) + 7) + "\"]");
                                            if (Rate28Pct != null)
                                            {
                                                ltmForm.AppendChild(Rate28Pct);
                                                Rate28Pct.SetAttribute("NAME", "Rate28Pct");
                                                if (Rate28Pct.HasAttribute("DATA"))
                                                {
                                                    code = "F";
                                                }
                                            }
                                            // Rows with at least one field become SCHED_D_LTM
                                            // records carrying the code; the statement form stays.
                                            if (ltmForm.ChildNodes.Count > 0)
                                            {
                                                ltmForm.SetAttribute("NAME", "SCHED_D_LTM");
                                                ltmForm.SetAttribute("Code", code);
                                                formElement.ParentNode.AppendChild(ltmForm);
                                            }
                                        }
                                        break;
                                    }
                                case "AAOD": // Schedule D capital gain/loss worksheet
                                    {
                                        Log.Debug("Preprocessing AAOD - Sched D Cap Gain/Loss Workseet");
                                        // Unlike the statements, the worksheet is kept as one
                                        // form. Each row's fields are renamed in place with the
                                        // row index as suffix, for example Description_3, and one
                                        // Code_ field is appended per row.
                                        for (var i = 0; i < ADDLDEP_ROWS; i++)
                                        {
                                            // Code rules are applied in this order, so later ones
                                            // win. The code is blank by default; B when the
                                            // acquired date reads VA/RI/OUS or the asset was held
                                            // 365 days or more; F when the +4 field has DATA; and
                                            // blank again when the +12 flag is S.
                                            DateTime dateAcquired = DateTime.MinValue;
                                            DateTime dateSold = DateTime.MinValue;
                                            string code = " ";
                                            var rowStart = i * ADDLDEP_COLS;

                                            // Row layout: +1 description, +2 1099 flag, +3 TSJ, +4
                                            // 28-percent field, +5 adjustment code, +6 acquired
                                            // date, +7 sold date, +8 price, +9 basis, +10
                                            // adjustment and +12 the S flag.
                                            var Description = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 1) + "\"]");
                                            if (Description != null)
                                            {
                                                Description.SetAttribute("NAME", "Description_" + i.ToString());
                                            }
                                            var Flag1099 = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 2) + "\"]");
                                            if (Flag1099 != null)
                                            {
                                                Flag1099.SetAttribute("NAME", "Flag1099_" + i.ToString());
                                            }
                                            var TSJ = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 3) + "\"]");
                                            if (TSJ != null)
                                            {
                                                TSJ.SetAttribute("NAME", "TSJ_" + i.ToString());
                                            }
                                            var AdjCode = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 5) + "\"]");
                                            if (AdjCode != null)
                                            {
                                                AdjCode.SetAttribute("NAME", "AdjCode_" + i.ToString());
                                            }
                                            var DateAcquired = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 6) + "\"]");
                                            if (DateAcquired != null)
                                            {
                                                DateAcquired.SetAttribute("NAME", "DateAcquired_" + i.ToString());
                                                // The literal VA/RI/OUS sets B at once and leaves
                                                // dateAcquired at MinValue, so the holding test
                                                // below does not run for that row.
                                                if (DateAcquired.HasAttribute("DATA") && DateAcquired.Attributes["DATA"].Value == "VA/RI/OUS")
                                                {
                                                    if (debugTaxWise)
                                                    {
                                                        Log.Debug("DateAcquired == VA/RI/OUS, setting long term");
                                                    }
                                                    code = "B";
                                                }
                                                else if (!DateAcquired.HasAttribute("DATA") || !DateTime.TryParse(DateAcquired.Attributes["DATA"].Value, out dateAcquired))
                                                {
                                                    if (debugTaxWise)
                                                    {
                                                        Log.Debug("DateAcquired missing");
                                                    }
                                                    dateAcquired = DateTime.MinValue;
                                                }
                                            }
                                            var DateSold = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 7) + "\"]");
                                            if (DateSold != null)
                                            {
                                                DateSold.SetAttribute("NAME", "DateSold_" + i.ToString());
                                                // A missing or unparsable sold date becomes
                                                // MaxValue, so an asset with a valid acquired date
                                                // counts as held long. If the sold field is absent
                                                // altogether, dateSold stays MinValue and the test
                                                // is skipped.
                                                if (!DateSold.HasAttribute("DATA") || !DateTime.TryParse(DateSold.Attributes["DATA"].Value, out dateSold))
                                                {
                                                    if (debugTaxWise)
                                                    {
                                                        Log.Debug("DateSold missing");
                                                    }
                                                    dateSold = DateTime.MaxValue;
                                                }
                                            }
                                            // TimeSpan.Days counts whole days, so a sale 365 days
                                            // after acquisition gives B, while 364 days leaves the
                                            // code as it was.
                                            if (dateAcquired != DateTime.MinValue && dateSold != DateTime.MinValue)
                                            {
                                                TimeSpan held = dateSold - dateAcquired;
                                                if (held.Days >= 365)
                                                {
                                                    if (debugTaxWise)
                                                    {
                                                        Log.Debug("Days > 365, setting long term code = 'B'");
                                                    }
                                                    code = "B";
                                                }
                                            }
                                            var Rate28Pct = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 4) + "\"]");
                                            if (Rate28Pct != null)
                                            {
                                                Rate28Pct.SetAttribute("NAME", "Rate28Pct_" + i.ToString());
                                                if (Rate28Pct.HasAttribute("DATA"))
                                                {
                                                    if (debugTaxWise)
                                                    {
                                                        Log.Debug("Rate28Pct present, setting long term code = 'D'");
                                                    }
                                                    code = "F";
                                                }
                                            }
                                            var SalesPrice = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 8) + "\"]");
                                            if (SalesPrice != null)
                                            {
                                                SalesPrice.SetAttribute("NAME", "SalesPrice_" + i.ToString());
                                            }
                                            var CostOrBasis = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 9) + "\"]");
                                            if (CostOrBasis != null)
                                            {
                                                CostOrBasis.SetAttribute("NAME", "CostOrBasis_" + i.ToString());
                                            }
                                            var Adjustment = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 10) + "\"]");
                                            if (Adjustment != null)
                                            {
                                                Adjustment.SetAttribute("NAME", "Adjustment_" + i.ToString());
                                            }
                                            var SLFlag = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (rowStart + 12) + "\"]");
                                            if (SLFlag != null)
                                            {
                                                SLFlag.SetAttribute("NAME", "SLFlag_" + i.ToString());
                                                if (SLFlag.HasAttribute("DATA") && SLFlag.Attributes["DATA"].Value == "S")
                                                {
                                                    if (debugTaxWise)
                                                    {
                                                        Log.Debug("SLFlag == 'S', setting short term code = ' '");
                                                    }
                                                    code = " ";
                                                }
                                            }
                                            // The Code field is appended to the worksheet itself,
                                            // once per row, even for a row with no other fields.
                                            var Code = retDoc.CreateElement("FIELD");
                                            Code.SetAttribute("NAME", "Code_" + i.ToString());
                                            Code.SetAttribute("DATA", code);
                                            formElement.AppendChild(Code);
                                            // Renamed on every row. formName still holds AAOD, so
                                            // the asset check further down sees the old name.
                                            formElement.SetAttribute("NAME", "SCHED_D_WKS");
                                        }
                                        break;
                                    }
                                case "AACG":
                                    // Sets RES1 to RES3 and NONRES1 to NONRES3 for the three
                                    // rental properties on the form.
                                    ProcessRentalResidentNonres(formElement);
                                    break;
                                // These worksheets copy their mapped fields into their parent
                                // form.
                                case "AAKJ":
                                case "ABBI":
                                case "ABBJ":
                                    ProcessRentalWorksheet(formElement);
                                    break;
                                case "ABFH":
                                    {
                                        // ABFH is first passed through the rental worksheet step,
                                        // which only resolves its parent and logs, since ABFH is
                                        // not a key of RentalSheetMaps. It is then renamed AABB
                                        // with an instance one higher, for example 2 becomes 3,
                                        // and the old name and instance are kept in OLDNAME and
                                        // OLDINSTMAJOR. When the instance does not parse, it is
                                        // left unchanged.
                                        int newInstance = 99;
                                        ProcessRentalWorksheet(formElement);
                                        formElement.SetAttribute("OLDNAME", "ABFH");
                                        formElement.SetAttribute("NAME", "AABB");
                                        if (int.TryParse(formElement.GetAttribute("INSTANCEMAJOR"), out newInstance))
                                        {
                                            newInstance++;
                                            formElement.SetAttribute("OLDINSTMAJOR", formElement.GetAttribute("INSTANCEMAJOR"));
                                            formElement.SetAttribute("INSTANCEMAJOR", newInstance.ToString());
                                        }
                                        break;
                                    }
                                // Same resident and nonresident rule as AACC, but with field 12 as
                                // the record's state.
                                case "AACJ":
                                    {
                                        // Mark the record as resident or nonresident
                                        var ownerIndicator = formElement.GetFieldData(24);
                                        var resstate = formElement.GetFieldData(12);
                                        var desiredstate = ownerIndicator == "2" ? sSResSt : sTResSt;
                                        if (resstate == desiredstate || resstate.IsEmptyOrWhitespace())
                                        {
                                            formElement.SetAttribute("RES", desiredstate);
                                        }
                                        else
                                        {
                                            formElement.SetAttribute("NONRES", resstate);
                                        }
                                        break;
                                    }
                                case "AAGB":
                                    {
                                        Log.Debug("Preprocessing AAGB - K-1 Partnership/S Corp");
                                        // Field 3 is read as the K-1 kind; its value, uppercased,
                                        // becomes the Type attribute.
                                        var K1Type = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"3\"]");
                                        if (K1Type != null && K1Type.HasAttribute("DATA"))
                                        {
                                            formElement.SetAttribute("Type", K1Type.Attributes["DATA"].Value.ToUpper());
                                        }
                                        break;
                                    }
                                // Creates the three asset maps, so they are in Maps even if no
                                // asset form follows.
                                case "AAFB":
                                    if (!Maps.ContainsKey("ASSETDESC"))
                                    {
                                        Maps.Add("ASSETDESC", new Dictionary<string, string>());
                                    }
                                    if (!Maps.ContainsKey("ASSETDATEACQ"))
                                    {
                                        Maps.Add("ASSETDATEACQ", new Dictionary<string, string>());
                                    }
                                    if (!Maps.ContainsKey("ASSETDATESOLD"))
                                    {
                                        Maps.Add("ASSETDATESOLD", new Dictionary<string, string>());
                                    }
                                    break;
                            }
                        }

                        if (returnType == ProductTypes.Business)
                        {
                            switch (formName)
                            {
                                // Each main form keeps its mailing address for the forms that
                                // follow, using different field numbers per return type, and
                                // passes fields 1 and 2 to ProcessFiscalYear.
                                case "1120":
                                    sMainAddress = formElement.GetFieldData(6);
                                    sMainCity = formElement.GetFieldData(9);
                                    sMainState = formElement.GetFieldData(10);
                                    sMainZip = formElement.GetFieldData(11);
                                    ProcessFiscalYear(formElement, 1, 2);
                                    break;
                                case "1120S":
                                    sMainAddress = formElement.GetFieldData(6);
                                    sMainCity = formElement.GetFieldData(9);
                                    sMainState = formElement.GetFieldData(72);
                                    sMainZip = formElement.GetFieldData(71);
                                    ProcessFiscalYear(formElement, 1, 2);
                                    break;
                                case "1065":
                                    sMainAddress = formElement.GetFieldData(6);
                                    sMainCity = formElement.GetFieldData(8);
                                    sMainState = formElement.GetFieldData(9);
                                    sMainZip = formElement.GetFieldData(10);
                                    ProcessFiscalYear(formElement, 1, 2);
                                    break;
                                case "AAEF":
                                case "AAFN":
                                    // When fields 9 and 17 match and fields 11 and 18 match,
                                    // ignoring case, field 19 is copied to PEI_RSSN. The physical
                                    // address is then compared with the main address; its fields
                                    // here are 42 for the address, 44 the city, 45 the state and
                                    // 43 the ZIP.
                                    if (String.Compare(formElement.GetFieldData(9), formElement.GetFieldData(17), true) == 0 &&
                                        String.Compare(formElement.GetFieldData(11), formElement.GetFieldData(18), true) == 0)
                                    {
                                        formElement.SetFieldData(PEIPrefix + "RSSN", formElement.GetFieldData(19));
                                    }
                                    ProcessPhysicalAddress(formElement, sMainAddress, sMainCity, sMainState, sMainZip, 42, 44, 45, 43);
                                    break;
                                case "AADG":
                                    // Same rule as AAEF, with fields 19 and 20 instead of 18 and
                                    // 19, and physical address fields 32, 34, 35 and 33.
                                    if (String.Compare(formElement.GetFieldData(9), formElement.GetFieldData(17), true) == 0 &&
                                        String.Compare(formElement.GetFieldData(11), formElement.GetFieldData(19), true) == 0)
                                    {
                                        formElement.SetFieldData(PEIPrefix + "RSSN", formElement.GetFieldData(20));
                                    }
                                    ProcessPhysicalAddress(formElement, sMainAddress, sMainCity, sMainState, sMainZip, 32, 34, 35, 33);
                                    break;
                                case "4255":
                                    {
                                        if (debugTaxWise)
                                        {
                                            Log.Debug("Preprocessing 4255");
                                        }
                                        // Four rows: description from fields 3 to 6, in-service
                                        // date from 43 to 46 and the other date from 47 to 50.
                                        // Each row with data becomes a 4255_REC record.
                                        for (var i = 0; i < 4; i++)
                                        {
                                            var recForm = retDoc.CreateElement("TAXFORM");
                                            var Description = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (3 + i) + "\"]");
                                            if (Description != null)
                                            {
                                                recForm.AppendChild(Description);
                                                Description.SetAttribute("NAME", "Description");
                                            }
                                            var DateInService = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (43 + i) + "\"]");
                                            if (DateInService != null)
                                            {
                                                recForm.AppendChild(DateInService);
                                                DateInService.SetAttribute("NAME", "DateInService");
                                            }
                                            var DateNoQual = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"" + (47 + i) + "\"]");
                                            if (DateNoQual != null)
                                            {
                                                recForm.AppendChild(DateNoQual);
                                                DateNoQual.SetAttribute("NAME", "DateNoQual");
                                            }
                                            if (recForm.ChildNodes.Count > 0)
                                            {
                                                recForm.SetAttribute("NAME", "4255_REC");
                                                formElement.ParentNode.AppendChild(recForm);
                                            }
                                        }
                                        break;
                                    }
                                case "1125E":
                                    {
                                        // Twenty rows of six fields from field 48, that is fields
                                        // 48 to 167, are copied into the OFFICERS form.
                                        var officersForm = formElement.GetOrAddForm("OFFICERS");
                                        CopyRows(formElement, officersForm, 48, 6, 20);
                                        break;
                                    }
                                // Balance sheet pages become rows of three fields from field 1 (50
                                // rows, fields 1 to 150) in BAL_ASSET, BAL_LIAB or BAL_ADJ. The
                                // code argument tells the asset and liability sections apart, and
                                // BAL_ADJ rows get a null code.
                                case "1120_BAL_6":
                                case "1065_BAL_6":
                                case "1120S_BAL_6":
                                    ProcessBalanceSheet(formElement, "BAL_ASSET", "1");
                                    break;
                                case "1120_BAL_9":
                                case "1065_BAL_8":
                                case "1120S_BAL_9":
                                    ProcessBalanceSheet(formElement, "BAL_ASSET", "2");
                                    break;
                                case "1120_BAL_14":
                                case "1065_BAL_13":
                                case "1120S_BAL_14":
                                    ProcessBalanceSheet(formElement, "BAL_ASSET", "3");
                                    break;
                                case "1120_BAL_18":
                                case "1065_BAL_17":
                                case "1120S_BAL_18":
                                    ProcessBalanceSheet(formElement, "BAL_LIAB", "1");
                                    break;
                                case "1120_BAL_21":
                                case "1065_BAL_20":
                                case "1120S_BAL_21":
                                    ProcessBalanceSheet(formElement, "BAL_LIAB", "2");
                                    break;
                                case "1120_BAL_26":
                                case "1120S_BAL_25":
                                    ProcessBalanceSheet(formElement, "BAL_ADJ");
                                    break;
                                case "1065_F_EXP":
                                    {
                                        // Odd fields 1 to 99 that are not blank become rows of
                                        // 1065_F_OTHEXP. The instance comes from the PARENTMULT
                                        // attribute set during renaming, while the 1065_F case
                                        // below uses its own source instance.
                                        var otherExpenses = formElement.GetOrAddForm("1065_F_OTHEXP", formElement.GetAttribute("PARENTMULT"));
                                        for (int fieldId = 1; fieldId < 100; fieldId += 2)
                                        {
                                            if (!string.IsNullOrWhiteSpace(formElement.GetFieldData(fieldId)))
                                            {
                                                otherExpenses.AppendRow(formElement.GetFieldData(fieldId));
                                            }
                                        }
                                        break;
                                    }
                                case "1065_F":
                                    {
                                        var otherExpenses = formElement.GetOrAddForm("1065_F_OTHEXP", formInstance);
                                        // Six expense fields, each added as a row when not blank.
                                        var expenseFields = new string[] { "82", "84", "86", "88", "90", "103" };
                                        foreach (var fieldId in expenseFields)
                                        {
                                            if (!string.IsNullOrWhiteSpace(formElement.GetFieldData(fieldId)))
                                            {
                                                otherExpenses.AppendRow(formElement.GetFieldData(fieldId));
                                            }
                                        }
                                        break;
                                    }
                                case "1120_G":
                                    {
                                        var scheduleGForm = formElement.GetOrAddForm("1120_G_I");
                                        CopyRows(formElement, scheduleGForm, 3, 5, 10);
                                        scheduleGForm = formElement.GetOrAddForm("1120_G_II");
                                        CopyRows(formElement, scheduleGForm, 53, 4, 10);
                                        break;
                                    }
                                case "8825_1":
                                case "8825_2":
                                    {
                                        // Four property rows of seven fields from field 98 (fields
                                        // 98 to 125) go both into rows of 8825 and into separate
                                        // 8825_REC records.
                                        var rentalForm = formElement.GetOrAddForm("8825");
                                        CopyRows(formElement, rentalForm, 98, 7, 4);
                                        SplitRows(formElement, "8825_REC", 98, 7, 4);
                                        rentalForm = formElement.GetOrAddForm("INCS_B");
                                        // Properties A-D are rows 1-4 on the first page and 5-8 on the second
                                        var incomeFields = new string[] { "63", "68", "73", "78" };
                                        // Each non-blank income field becomes an INCS_B row with
                                        // 29 and the property row number. For example, the third
                                        // field on 8825_2 gives row 4 + 2 + 1 = 7.
                                        var rowOffset = formName == "8825_1" ? 0 : 4;
                                        for (int idx = 0; idx < incomeFields.Length; idx++)
                                        {
                                            if (!string.IsNullOrWhiteSpace(formElement.GetFieldData(incomeFields[idx])))
                                            {
                                                rentalForm.AppendRow(formElement.GetFieldData(incomeFields[idx]), "29", (rowOffset + idx + 1).ToString());
                                            }
                                        }
                                        break;
                                    }
                                case "NOL":
                                    {
                                        // Twenty carryover slots, counted back from the tax year
                                        // Util.ITAX_YEAR as base year. Slot 20 is the year before the
                                        // base year, and slot 1 is twenty years before it.
                                        int nolYears = 20;
                                        // STM_NOL is created once per return with twenty zero
                                        // carryovers, and every later NOL form adds to it.
                                        var nolForm = formElement.GetForm("STM_NOL");
                                        if (nolForm == null)
                                        {
                                            if (debugTaxWise)
                                            {
                                                Log.Debug("Creating STM_NOL tax form");
                                            }
                                            nolForm = formElement.AddForm("STM_NOL");
                                            for (int idx = 1; idx < nolYears + 1; idx++)
                                            {
                                                // With base year Y, slot 1 gets Y - 20 and slot 20
                                                // gets Y - 1.
                                                int nolYear = Util.ITAX_YEAR - (nolYears + 1 - idx);
                                                if (debugTaxWise)
                                                {
                                                    Log.DebugFormat("Creating NOL record {0} for year {1}", idx, nolYear);
                                                }
                                                nolForm.SetFieldData("Year_" + idx.ToString(), nolYear);
                                                nolForm.SetFieldData("Carryover_" + idx.ToString(), 0);
                                            }
                                        }
                                        // Field 4 is the year ending, and its last four characters
                                        // are taken as the year; field 5 is the amount.
                                        var yearEnding = formElement.GetFieldData(4);
                                        var sYear = yearEnding.Right(4);
                                        if (!sYear.IsNumeric())
                                        {
                                            Log.WarnFormat("NOL year ('{0}' for year ending {1}), cannot be parsed into a number", sYear, yearEnding);
                                            break;
                                        }
                                        var sAmount = formElement.GetFieldData(5);
                                        if (debugTaxWise)
                                        {
                                            Log.DebugFormat("NOL for year ending {0} (year {1}) is {2}", yearEnding, sYear, sAmount);
                                        }
                                        if (!sAmount.IsNumeric())
                                        {
                                            Log.WarnFormat("NOL amount ({0}) or year ('{1}' for year ending {2}), cannot be parsed into numbers", sAmount, sYear, yearEnding);
                                            break;
                                        }
                                        int iYear = sYear.ToInt();
                                        // The slot for a year is 21 - (Y - year), so year Y - 3
                                        // gives slot 18. Years Y or later, or more than twenty
                                        // years back, fall outside 1 to 20 and are skipped with a
                                        // warning.
                                        int yearIndex = nolYears + 1 - (Util.ITAX_YEAR - iYear);
                                        if (yearIndex < 1 || yearIndex > nolYears)
                                        {
                                            Log.WarnFormat("NOL Year index out of range.  Year {0} index {1}", iYear, yearIndex);
                                            break;
                                        }
                                        // The amount is truncated toward zero to a whole number
                                        // and added to what is already in that slot, so two NOL
                                        // forms for the same year are summed.
                                        int iAmount = (int)sAmount.ToDecimal();
                                        int runningTotal = nolForm.GetFieldData("Carryover_" + yearIndex.ToString()).ToInt();
                                        if (debugTaxWise)
                                        {
                                            Log.DebugFormat("NOL: Setting NOL for index {0} to running total {1} + new value {2} = {3}", yearIndex, runningTotal, iAmount, runningTotal + iAmount);
                                        }
                                        nolForm.SetFieldData("Carryover_" + yearIndex.ToString(), runningTotal + iAmount);
                                        break;
                                    }
                                case "STM_K_OTHRENTEXP":
                                    {
                                        var incomeStatement = formElement.GetOrAddForm("INCS_B");
                                        // Fifty rows of two fields from field 1 become INCS_B rows
                                        // with code 04.
                                        CopyRows(formElement, incomeStatement, 1, 2, ADDLDEP_ROWS, "04");
                                        break;
                                    }
                            }
                        }

                        // AAGK reaches this point as ASSET, since the Common map renames it; both
                        // names are accepted.
                        if (formName == "AAGK" || formName == "ASSET")
                        {
                            // Remember the assets, their description, date acquired and date sold
                            String assetNumber = null;
                            String assetDescription = null;
                            String assetDateAcquired = null;
                            String assetDateSold = null;

                            // The asset number is the form instance. The description comes from
                            // field 1 and is also copied to the Desc attribute, the acquired date
                            // from field 2 and the sold date from field 82.
                            assetNumber = formElement.GetAttribute("INSTANCEMAJOR");

                            var Asset_desc = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"1\"]");
                            if (Asset_desc != null)
                            {
                                assetDescription = Asset_desc.GetAttribute("DATA");
                                formElement.SetAttribute("Desc", assetDescription);
                            }

                            var Asset_dateAcquired = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"2\"]");
                            if (Asset_dateAcquired != null)
                            {
                                assetDateAcquired = Asset_dateAcquired.GetAttribute("DATA");

                            }

                            var Asset_dateSold = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"82\"]");
                            if (Asset_dateSold != null)
                            {
                                assetDateSold = Asset_dateSold.GetAttribute("DATA");

                            }

                            // Same guarded creation as in the AAFB case, so whichever comes first
                            // creates the maps.
                            if (!Maps.ContainsKey("ASSETDESC"))
                            {
                                Maps.Add("ASSETDESC", new Dictionary<string, string>());
                            }
                            if (!Maps.ContainsKey("ASSETDATEACQ"))
                            {
                                Maps.Add("ASSETDATEACQ", new Dictionary<string, string>());
                            }
                            if (!Maps.ContainsKey("ASSETDATESOLD"))
                            {
                                Maps.Add("ASSETDATESOLD", new Dictionary<string, string>());
                            }
                            // Each asset adds one entry per map, keyed by its number, and missing
                            // values are stored as empty strings. An asset without an instance is
                            // left out of the maps. Dictionary.Add throws for a number already
                            // present, and that error goes to the catch at the end of this form's
                            // processing.
                            if (!string.IsNullOrEmpty(assetNumber))
                            {
                                Log.DebugFormat("Adding asset {0} to maps: ASSETDESC:{1}, ASSETDATEACQ:{2}, ASSETDATESOLD:{3}", assetNumber, assetDescription ?? "<empty>", assetDateAcquired ?? "<empty>", assetDateSold ?? "<empty>");
                                Maps["ASSETDESC"].Add(assetNumber, assetDescription ?? "");
                                Maps["ASSETDATEACQ"].Add(assetNumber, assetDateAcquired ?? "");
                                Maps["ASSETDATESOLD"].Add(assetNumber, assetDateSold ?? "");
                            }

                            // Empty strings stand for references the asset does not have.
                            String assetParent = "";
                            String assetParentMultiple = "";
                            String assetGrandParent = "";
                            String assetGrandParentMultiple = "";

                            // Reads the PARENTFORM, PARENTMULT, GRANDPARENTFORM and
                            // GRANDPARENTMULT fields; PARENTFORM holds whatever the renaming step
                            // above left in it.
                            var parentElement = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"PARENTFORM\"]");
                            if (parentElement != null)
                            {
                                assetParent = parentElement.GetAttribute("DATA");
                            }
                            var parentMultipleElement = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"PARENTMULT\"]");
                            if (parentMultipleElement != null)
                            {
                                assetParentMultiple = parentMultipleElement.GetAttribute("DATA");
                            }
                            var grandParentElement = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"GRANDPARENTFORM\"]");
                            if (grandParentElement != null)
                            {
                                assetGrandParent = grandParentElement.GetAttribute("DATA");
                            }
                            var grandParentMultipleElement = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"GRANDPARENTMULT\"]");
                            if (grandParentMultipleElement != null)
                            {
                                assetGrandParentMultiple = grandParentMultipleElement.GetAttribute("DATA");
                            }

                            // 4562 page 2 goes 2 layers of parents deep, so the references need to go one more level.
                            if (assetParent == "AAEC")
                            {
                                Log.Debug("Asset worksheet is under 4562 page 2 (AAEC)");
                                String realAssetParent = null;
                                String realAssetParentMultiple = null;

                                // Absolute path, so it searches from the document root even though
                                // it is run from formElement. It finds the grandparent form by
                                // name and instance and reads that form's own parent.
                                String grandparentPath = "/TAXRETURN/TAXFORM[@NAME='" + assetGrandParent + "'][@INSTANCEMAJOR='" + assetGrandParentMultiple + "']/";

                                Log.DebugFormat("Identifying greatgrandparent from grandparent form {0} instance {1} using path {2}", assetGrandParent, assetGrandParentMultiple, grandparentPath);

                                var newParentElement = (XmlElement)formElement.SelectSingleNode(grandparentPath + "FIELD[@NAME=\"PARENTFORM\"]");
                                if (newParentElement != null)
                                {
                                    realAssetParent = newParentElement.GetAttribute("DATA");
                                }

                                var newParentMultipleElement = (XmlElement)formElement.SelectSingleNode(grandparentPath + "FIELD[@NAME=\"PARENTMULT\"]");
                                if (newParentMultipleElement != null)
                                {
                                    realAssetParentMultiple = newParentMultipleElement.GetAttribute("DATA");
                                }

                                Log.DebugFormat("Identified greatgrandparent as {0} intance {1}.  Updating references if not null", realAssetParent ?? "<NULL>", realAssetParentMultiple ?? "<NULL>");

                                // Only applies when the great-grandparent is fully known. The old
                                // reference fields are renamed with a -FIX suffix so lookups by
                                // name no longer find them, each reference moves one level up, and
                                // fresh reference fields are appended.
                                if (!string.IsNullOrEmpty(realAssetParent) && !string.IsNullOrEmpty(realAssetParentMultiple))
                                {
                                    // First update the rename rules in the parent and grandparent references, so connections work properly.  Then rewrite the reference data
                                    parentElement.SetAttribute("NAME", "ORIGPARENTFORM-4562p2-FIX");
                                    grandParentElement.SetAttribute("NAME", "ORIGGRANDPARENTFORM-4562p2-FIX");
                                    parentMultipleElement.SetAttribute("NAME", "ORIGPARENTMULT-4562p2-FIX");
                                    grandParentMultipleElement.SetAttribute("NAME", "ORIGGRANDPARENTMULT-4562p2-FIX");

                                    // The grandparent becomes the parent, and the
                                    // great-grandparent becomes the grandparent.
                                    assetParent = assetGrandParent;
                                    assetParentMultiple = assetGrandParentMultiple;

                                    assetGrandParent = realAssetParent;
                                    assetGrandParentMultiple = realAssetParentMultiple;

                                    var replacementParentForm = retDoc.CreateElement("FIELD");
                                    replacementParentForm.SetAttribute("NAME", "PARENTFORM");
                                    replacementParentForm.SetAttribute("DATA", assetParent);
                                    formElement.AppendChild(replacementParentForm);

                                    var replacementParentMult = retDoc.CreateElement("FIELD");
                                    replacementParentMult.SetAttribute("NAME", "PARENTMULT");
                                    replacementParentMult.SetAttribute("DATA", assetParentMultiple);
                                    formElement.AppendChild(replacementParentMult);

                                    var replacementGrandParentForm = retDoc.CreateElement("FIELD");
                                    replacementGrandParentForm.SetAttribute("NAME", "GRANDPARENTFORM");
                                    replacementGrandParentForm.SetAttribute("DATA", assetGrandParent);
                                    formElement.AppendChild(replacementGrandParentForm);

                                    var replacementGrandParentMult = retDoc.CreateElement("FIELD");
                                    replacementGrandParentMult.SetAttribute("NAME", "GRANDPARENTMULT");
                                    replacementGrandParentMult.SetAttribute("DATA", assetGrandParentMultiple);
                                    formElement.AppendChild(replacementGrandParentMult);

                                    // The local variables now point at the new fields, so the
                                    // rental and AACI steps below rename those rather than the
                                    // originals.
                                    parentElement = replacementParentForm;
                                    parentMultipleElement = replacementParentMult;
                                    grandParentElement = replacementGrandParentForm;
                                    grandParentMultipleElement = replacementGrandParentMult;

                                    Log.DebugFormat("Updated asset to reflect {0}-{1} as parent and {2}-{3} as grandparent", assetParent ?? "<NULL>", assetParentMultiple ?? "<NULL>", assetGrandParent ?? "<NULL>", assetGrandParentMultiple ?? "<NULL>");
                                }
                            }

                            // overwrite some entries to group sheets correctly
                            if (RentalSheetMaps.ContainsKey(assetGrandParent))
                            {
                                // The three keys of RentalSheetMaps, AAKJ, ABBI and ABBJ, map to
                                // properties A, B and C.
                                var assetTarget = assetGrandParent == "AAKJ" ? "A" :
                                    assetGrandParent == "ABBI" ? "B" :
                                    assetGrandParent == "ABBJ" ? "C" : "?";
                                Log.DebugFormat("Asset attached to rental worksheet {0}, reassigning to schedule E property {1}", assetGrandParent, assetTarget);
                                String realAssetGrandParent = null;
                                String realAssetGrandParentMultiple = null;
                                int iAssetParentMultiple = -1;

                                // As in the 4562 step, the worksheet's own parent, found by
                                // absolute path, replaces the grandparent, so the asset is grouped
                                // with the form the worksheet feeds.
                                String grandparentPath = "/TAXRETURN/TAXFORM[@NAME='" + assetGrandParent + "'][@INSTANCEMAJOR='" + assetGrandParentMultiple + "']/";

                                Log.DebugFormat("Identifying greatgrandparent from grandparent form {0} instance {1} using path {2}", assetGrandParent, assetGrandParentMultiple, grandparentPath);

                                var newParentElement = (XmlElement)formElement.SelectSingleNode(grandparentPath + "FIELD[@NAME=\"PARENTFORM\"]");
                                if (newParentElement != null)
                                {
                                    realAssetGrandParent = newParentElement.GetAttribute("DATA");
                                }

                                var newParentMultipleElement = (XmlElement)formElement.SelectSingleNode(grandparentPath + "FIELD[@NAME=\"PARENTMULT\"]");
                                if (newParentMultipleElement != null)
                                {
                                    realAssetGrandParentMultiple = newParentMultipleElement.GetAttribute("DATA");
                                }
                                if (!string.IsNullOrEmpty(realAssetGrandParentMultiple) && !Int32.TryParse(realAssetGrandParentMultiple, out iAssetParentMultiple))
                                {
                                    iAssetParentMultiple = -1;
                                }

                                Log.DebugFormat("Identified greatgrandparent as {0} intance {1}.  Updating references if not null", realAssetGrandParent ?? "<NULL>", realAssetGrandParentMultiple ?? "<NULL>");

                                // The old grandparent fields get an -E-FIX suffix; the parent
                                // reference is left as it was.
                                if (!string.IsNullOrEmpty(realAssetGrandParent) && !string.IsNullOrEmpty(realAssetGrandParentMultiple))
                                {
                                    // First update the rename rules in the grandparent references, so connections work properly.  Then rewrite the reference data
                                    grandParentElement.SetAttribute("NAME", "ORIGGRANDPARENTFORM-E-FIX");
                                    grandParentMultipleElement.SetAttribute("NAME", "ORIGGRANDPARENTMULT-E-FIX");

                                    assetGrandParent = realAssetGrandParent;
                                    assetGrandParentMultiple = realAssetGrandParentMultiple;

                                    var replacementGrandParentForm = retDoc.CreateElement("FIELD");
                                    replacementGrandParentForm.SetAttribute("NAME", "GRANDPARENTFORM");
                                    replacementGrandParentForm.SetAttribute("DATA", assetGrandParent);
                                    formElement.AppendChild(replacementGrandParentForm);

                                    var replacementGrandParentMult = retDoc.CreateElement("FIELD");
                                    replacementGrandParentMult.SetAttribute("NAME", "GRANDPARENTMULT");
                                    replacementGrandParentMult.SetAttribute("DATA", assetGrandParentMultiple);
                                    formElement.AppendChild(replacementGrandParentMult);

                                    grandParentElement = replacementGrandParentForm;
                                    grandParentMultipleElement = replacementGrandParentMult;
                                }

                                // add associated rental property code to mark line 10 as active
                                var associatedPropertyElement = (XmlElement)formElement.SelectSingleNode("FIELD[@NAME=\"51\"]");
                                if (associatedPropertyElement == null)
                                {
                                    Log.Debug("Adding new associated property element");
                                    associatedPropertyElement = retDoc.CreateElement("FIELD");
                                    associatedPropertyElement.SetAttribute("NAME", "51");
                                    associatedPropertyElement.SetAttribute("DATA", "(" + assetTarget + ") rental worksheet");
                                    formElement.AppendChild(associatedPropertyElement);
                                }
                                else
                                {
                                    string existingStr = associatedPropertyElement.GetAttribute("DATA");
                                    if (existingStr.Length < 2 || existingStr.Substring(1, 1) != assetTarget)
                                    {
                                        Log.Debug("Updating associated property element");
                                        associatedPropertyElement.SetAttribute("DATA", "(" + assetTarget + ") " + existingStr);
                                    }
                                    else
                                    {
                                        Log.Debug("Associated property element is OK");
                                    }
                                }
                            }

                            // apply a temporary rename on any "parentform" and "grandparentform" reference fields
                            // the values have to be changed because AACI never appears
                            if (assetParent == "AACI")
                            {
                                // The parent reference moves from AACI to AACG with an instance
                                // one higher, so AACI 0 becomes AACG 1; an instance that is not a
                                // number is kept as text. The old fields get an -AACI-FIX suffix.
                                Log.DebugFormat("AACI fix required.  Parent refers to {0} intance {1}", assetParent ?? "<NULL>", assetParentMultiple ?? "<NULL>");
                                parentElement.SetAttribute("NAME", "ORIGPARENTFORM-AACI-FIX");
                                parentMultipleElement.SetAttribute("NAME", "ORIGPARENTMULT-AACI-FIX");
                                assetParent = "AACG";
                                int iParentMultiple = -1;
                                if (Int32.TryParse(assetParentMultiple, out iParentMultiple))
                                {
                                    iParentMultiple += 1;
                                    assetParentMultiple = iParentMultiple.ToString();
                                }
                                var replacementParentForm = retDoc.CreateElement("FIELD");
                                replacementParentForm.SetAttribute("NAME", "PARENTFORM");
                                replacementParentForm.SetAttribute("DATA", assetParent);
                                formElement.AppendChild(replacementParentForm);
                                var replacementParentMult = retDoc.CreateElement("FIELD");
                                replacementParentMult.SetAttribute("NAME", "PARENTMULT");
                                replacementParentMult.SetAttribute("DATA", assetParentMultiple);
                                formElement.AppendChild(replacementParentMult);
                                parentElement = replacementParentForm;
                                parentMultipleElement = replacementParentMult;
                                Log.DebugFormat("Parent referred to AACI record. Changed to as {0} intance {1}", assetParent ?? "<NULL>", assetParentMultiple ?? "<NULL>");
                            }

                            if (assetGrandParent == "AACI")
                            {
                                // Same rewrite for the grandparent reference.
                                Log.DebugFormat("AACI fix required.  Grandparent refers to {0} intance {1}", assetGrandParent ?? "<NULL>", assetGrandParentMultiple ?? "<NULL>");
                                grandParentElement.SetAttribute("NAME", "ORIGGRANDPARENTFORM-AACI-FIX");
                                grandParentMultipleElement.SetAttribute("NAME", "ORIGGRANDPARENTMULT-AACI-FIX");
                                assetGrandParent = "AACG";
                                int iGrandParentMultiple = -1;
                                if (Int32.TryParse(assetGrandParentMultiple, out iGrandParentMultiple))
                                {
                                    iGrandParentMultiple += 1;
                                    assetGrandParentMultiple = iGrandParentMultiple.ToString();
                                }
                                var replacementGrandParentForm = retDoc.CreateElement("FIELD");
                                replacementGrandParentForm.SetAttribute("NAME", "GRANDPARENTFORM");
                                replacementGrandParentForm.SetAttribute("DATA", assetGrandParent);
                                formElement.AppendChild(replacementGrandParentForm);
                                var replacementGrandParentMult = retDoc.CreateElement("FIELD");
                                replacementGrandParentMult.SetAttribute("NAME", "GRANDPARENTMULT");
                                replacementGrandParentMult.SetAttribute("DATA", assetGrandParentMultiple);
                                formElement.AppendChild(replacementGrandParentMult);
                                grandParentElement = replacementGrandParentForm;
                                grandParentMultipleElement = replacementGrandParentMult;
                                Log.DebugFormat("Grandparent referred to AACI record. Changed to as {0} intance {1}", assetGrandParent ?? "<NULL>", assetGrandParentMultiple ?? "<NULL>");
                            }

                            // Work with the vehicle information

                            var assetTypeString = formElement.GetFieldData("118"); // asset type - whether this is a vehicle
                            var modifiableEquipment = formElement.GetFieldData("26");
                            var vehicleIdData = formElement.GetFieldData("29"); // vehicle identification number
                            var vehicleCheckboxData = formElement.GetFieldData("119"); // vehicle checkbox

                            // An asset counts as a vehicle when field 29 or field 119 is not
                            // blank.
                            if (vehicleIdData.NotEmptyOrWhitespace() || vehicleCheckboxData.NotEmptyOrWhitespace())
                            {
                                var vehicleInfo = "Listed {0} Vehicle {1}, Type {2}, VehicleCb {3}".Formats(modifiableEquipment, vehicleIdData, assetTypeString, vehicleCheckboxData);

                                // Checkbox values 1, 2, 3 and 4 give activity codes 08, 05, 07 and
                                // 09; anything else, including blank, gives 06. The code is stored
                                // as CLASS, which the ASSET branch of Compute takes as the class
                                // whenever it is set.
                                var activityCode = "06";
                                switch (vehicleCheckboxData)
                                {
                                    case "1": activityCode = "08"; break;
                                    case "2": activityCode = "05"; break;
                                    case "3": activityCode = "07"; break;
                                    case "4": activityCode = "09"; break;
                                }

                                Log.DebugFormat("Asset is a vehicle.  {0}", vehicleInfo);
                                formElement.SetAttribute("VEHICLE", vehicleInfo);

                                // push down the real parent, and replace it with a fake V element
                                formElement.SetAttribute("V-PARENTFORM", formElement.GetAttribute("PARENTFORM"));
                                formElement.SetAttribute("V-PARENTMULT", formElement.GetAttribute("PARENTMULT"));
                                formElement.SetAttribute("PARENTFORM", "V");
                                formElement.SetAttribute("PARENTMULT", 1);
                                formElement.SetAttribute("CLASS", activityCode);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // An error in any step above is logged, and the walk continues with the
                        // next form. Changes made before the error stay in the document.
                        Log.WarnFormat("{0} thrown processing a {1} record:  {2}", exception.GetType().Name, formName, exception);
                    }
                } // Processing all elements

                // At this point, each asset should have a grandparentform_final and grandparentmult_final indicating
                // to the output system where they go on the 4562 output
                foreach (XmlElement currentForm in retDoc.SelectNodes(
                    String.Format("TAXRETURN/TAXFORM [ @NAME='{0}']", "ASSET")))
                {
                    // Grandparent fields win over parent fields. An asset with neither gets no
                    // attribute and is not matched by the hiding passes below.
                    if (!currentForm.HasAttribute("GRANDPARENTFORM_FINAL"))
                    {
                        if (currentForm.HasField("GRANDPARENTFORM"))
                        {
                            currentForm.SetAttribute("GRANDPARENTFORM_FINAL", currentForm.GetFieldData("GRANDPARENTFORM"));
                        }
                        else if (currentForm.HasField("PARENTFORM"))
                        {
                            currentForm.SetAttribute("GRANDPARENTFORM_FINAL", currentForm.GetFieldData("PARENTFORM"));
                        }
                    }

                    if (!currentForm.HasAttribute("GRANDPARENTMULT_FINAL"))
                    {
                        if (currentForm.HasField("GRANDPARENTMULT"))
                        {
                            currentForm.SetAttribute("GRANDPARENTMULT_FINAL", currentForm.GetFieldData("GRANDPARENTMULT"));
                        }
                        else if (currentForm.HasField("PARENTMULT"))
                        {
                            currentForm.SetAttribute("GRANDPARENTMULT_FINAL", currentForm.GetFieldData("PARENTMULT"));
                        }
                    }
                }

                // For each property (A, B, C) answered "0", mark it and rename the
                // assets attached to that property to hide them
                foreach (XmlElement currentForm in retDoc.SelectNodes(
                    String.Format("TAXRETURN/TAXFORM [ @NAME='{0}']", "AACG")))
                {
                    // Fields 179, 180 and 181 hold properties A, B and C; ProcessRentalWorksheet
                    // copies each rental worksheet's field 73 into one of them. A 0 sets PROPxSOLD
                    // to T and hides the matching assets, while any other value sets F.
                    if (currentForm.GetFieldData("179") == "0")
                    {
                        currentForm.SetAttribute("PROPASOLD", "T");

                        // The matching assets are those whose final grandparent is this AACG
                        // instance and whose field 51 starts with (A), the prefix written in the
                        // rental step.
                        foreach (XmlElement asset in retDoc.SelectNodes(
                            String.Format("TAXRETURN/TAXFORM [ @NAME='{0}' and @GRANDPARENTFORM_FINAL='{1}' and @GRANDPARENTMULT_FINAL='{2}' ]",
                            "ASSET", "AACG", currentForm.GetAttribute("INSTANCEMAJOR"))))
                        {
                            if (asset.HasFieldAndDataIsNOTEmpty(51) &&
                                asset.GetFieldData(51).StartsWith("(A)"))
                            {
                                asset.SetAttribute("NAME", "ASSET_DNC");
                            }
                        }
                    }
                    else
                    {
                        currentForm.SetAttribute("PROPASOLD", "F");
                    }

                    if (currentForm.GetFieldData("180") == "0")
                    {
                        currentForm.SetAttribute("PROPBSOLD", "T");

                        foreach (XmlElement asset in retDoc.SelectNodes(
                            String.Format("TAXRETURN/TAXFORM [ @NAME='{0}' and @GRANDPARENTFORM_FINAL='{1}' and @GRANDPARENTMULT_FINAL='{2}' ]",
                            "ASSET", "AACG", currentForm.GetAttribute("INSTANCEMAJOR"))))
                        {
                            if (asset.HasFieldAndDataIsNOTEmpty(51) &&
                                asset.GetFieldData(51).StartsWith("(B)"))
                            {
                                asset.SetAttribute("NAME", "ASSET_DNC");
                            }
                        }
                    }
                    else
                    {
                        currentForm.SetAttribute("PROPBSOLD", "F");
                    }

                    if (currentForm.GetFieldData("181") == "0")
                    {
                        currentForm.SetAttribute("PROPCSOLD", "T");

                        foreach (XmlElement asset in retDoc.SelectNodes(
                            String.Format("TAXRETURN/TAXFORM [ @NAME='{0}' and @GRANDPARENTFORM_FINAL='{1}' and @GRANDPARENTMULT_FINAL='{2}' ]",
                            "ASSET", "AACG", currentForm.GetAttribute("INSTANCEMAJOR"))))
                        {
                            if (asset.HasFieldAndDataIsNOTEmpty(51) &&
                                asset.GetFieldData(51).StartsWith("(C)"))
                            {
                                asset.SetAttribute("NAME", "ASSET_DNC");
                            }
                        }
                    }
                    else
                    {
                        currentForm.SetAttribute("PROPCSOLD", "F");
                    }
                }

                foreach (XmlElement currentForm in retDoc.SelectNodes(
                    String.Format("TAXRETURN/TAXFORM [ @NAME='{0}']", "AAGB")))
                {
                    // A 0 in field 56 or field 43 renames the form AAGB_DNC. It also renames every
                    // asset whose final grandparent is this AAGB instance, with no field 51 test.
                    if (currentForm.GetFieldData("56") == "0" || currentForm.GetFieldData("43") == "0")
                    {
                        // mark the business interest for hiding, and hide all its assets as well
                        currentForm.SetAttribute("NAME", "AAGB_DNC");

                        foreach (XmlElement asset in retDoc.SelectNodes(
                            String.Format("TAXRETURN/TAXFORM [ @NAME='{0}' and @GRANDPARENTFORM_FINAL='{1}' and @GRANDPARENTMULT_FINAL='{2}']",
                            "ASSET", "AAGB", currentForm.GetAttribute("INSTANCEMAJOR"))))
                        {
                            asset.SetAttribute("NAME", "ASSET_DNC");
                        }
                    }
                }

                #region "Debugging Items"
                if (debugTaxWise)
                {
                    // Saved twice, as transformed and as sorted, for comparison with the raw copy
                    // saved before the walk.
                    Util.SaveReturn("TaxWiseReturns", retDoc, returnID, "transformed");

                    var sorted = Util.SortTaxReturnXml(retDoc);
                    Util.SaveReturn("TaxWiseReturns", sorted, returnID, "transformed-sorted");
                }
                #endregion "Debugging Items"

                try
                {
                    // ImportReturn receives the transformed document, every map and the product
                    // type; _SSN may by now be the main-info TIN rather than the client ID.
                    ret = new ImportReturn(this, returnID, _SSN, retDoc, Maps, returnType);
                }
                catch (Exception exception)
                {
                    // ret stays null and is returned below.
                    Log.ErrorFormat("{0} thrown creating import return object for return {1}: {2}", exception.GetType().Name, _SSN, exception);
                }
            }
            else
            {
                // An unknown user ends the call with null; an unknown client of a known user
                // already returned null earlier.
                Log.DebugFormat("User {0} not found in client list", User);
                return null;
            }
            return ret;
        }

        #endregion IImporter

        /// <summary>
        /// A fiscal year ending on December 31st is not a real fiscal year.
        /// Therefore such fiscal start and end fields are renamed, so that the system
        /// doesn't treat them as a fiscal year end.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="fiscalStartID"></param>
        /// <param name="fiscalEndID"></param>
        private void ProcessFiscalYear(XmlElement source, int fiscalStartID, int fiscalEndID)
        {
            var FYE = source.GetFieldData(fiscalEndID);
            DateTime FYE_DateTime;
            if (FYE.NotEmptyOrWhitespace() && DateTime.TryParse(FYE, out FYE_DateTime))
            {
                // An end date on the last day of December renames fields 1 and 2 to 1_DNC and
                // 2_DNC. Any other date, a blank field or text that DateTime.TryParse rejects
                // under the current culture leaves both fields as they are.
                if (FYE_DateTime.Month == 12 && FYE_DateTime.Day == 31)
                {
                    source.RenameField(fiscalStartID.ToString(), fiscalStartID.ToString() + "_DNC");
                    source.RenameField(fiscalEndID.ToString(), fiscalEndID.ToString() + "_DNC");
                }
            }
        }

        private void ProcessPhysicalAddress(XmlElement source, string mainAddress, string mainCity, string mainState, string mainZip, 
            int physAddressID, int physCityID, int physStateID, int physZipID)
        {
            // The four parts are compared ignoring case. String.Compare treats two nulls as equal,
            // so a missing main part and a missing physical part count as the same. ZIPs are
            // compared with dashes removed, so a ZIP written with a dash matches the same digits
            // without one.
            var physAddress = source.GetFieldData(physAddressID);
            var physCity = source.GetFieldData(physCityID);
            var physState = source.GetFieldData(physStateID);
            var physZip = source.GetFieldData(physZipID);

            // Compare elements and determine if whole address is the same
            if (String.Compare(mainAddress, physAddress, true) == 0 &&
                String.Compare(mainCity, physCity, true) == 0 &&
                String.Compare(mainState, physState, true) == 0 &&
                String.Compare(mainZip?.Replace("-", ""), physZip?.Replace("-", ""), true) == 0) //remove '-'
            {
                // When every part matches, only this flag is written.
                source.SetFieldData(PEIPrefix + "PHYS_ADDR_SAME", "X");
            }
            else
            {
                // Otherwise the domestic indicator is set and the physical parts are copied as
                // they were read, dashes included.
                source.SetFieldData(PEIPrefix + "PHYS_DOMESTIC_INDICATOR", "X");
                source.SetFieldData(PEIPrefix + "PHYS_ADDR", physAddress);
                source.SetFieldData(PEIPrefix + "PHYS_CITY", physCity);
                source.SetFieldData(PEIPrefix + "PHYS_ST", physState);
                source.SetFieldData(PEIPrefix + "PHYS_ZIP", physZip);
            }

        }

        /// <summary>
        /// There are some cases where a single form needs to be split into multiple rows, for example
        /// form 8825 covers 4 properties - but they need to be handled as 4 different records.
        /// 
        /// Each row holding data is copied into its own record with generic column names.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="recordname"></param>
        /// <param name="start"></param>
        /// <param name="fieldcount"></param>
        /// <param name="rowcount"></param>
        private void SplitRows(XmlElement source, string recordname, int start, int fieldcount, int rowcount)
        {
            if (debugTaxWise)
            {
                Log.DebugFormat("CopyRows copying {0} rows of {1} field(s) from {2} into {3} records",
                rowcount, fieldcount, source.GetElementName(), recordname);
            }
            // Create a buffer used to load data, which will then get saved to the record as needed
            var data = new string[fieldcount];
            // Row r reads the fields from start + r * fieldcount onward, so for 8825, with start
            // 98 and seven fields, row 2 reads fields 112 to 118.
            for (int rowIdx = 0; rowIdx < rowcount; rowIdx++)
            {
                // figure out the start in the datafile of this specific row
                var rowStart = start + (rowIdx * fieldcount);
                bool hasData = false;
                // One buffer is refilled for each row. Every row overwrites all fieldcount slots,
                // so no value carries over from the previous row.
                for (int fieldIdx = 0; fieldIdx < fieldcount; fieldIdx++)
                {
                    // extract the fields from the datafile
                    data[fieldIdx] = source.GetFieldData(rowStart + fieldIdx);
                    if (!string.IsNullOrWhiteSpace(data[fieldIdx]))
                    {
                        hasData = true;
                    }
                }
                // Rows with every field blank produce no record. Each other row gets its own new
                // record with fields Col1 to ColN in field order, where N is fieldcount.
                if (hasData)
                {
                    // create a new element for that specific record, and copy the fields over
                    var drillDownElem = source.AddForm(recordname);
                    for (int fieldIdx = 0; fieldIdx < fieldcount; fieldIdx++)
                    {
                        // use generic column names 
                        drillDownElem.SetFieldData("Col" + (fieldIdx + 1).ToString(), data[fieldIdx]);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a table of rows from the source form into rows of the destination form.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="dest"></param>
        /// <param name="start"></param>
        /// <param name="fieldcount"></param>
        /// <param name="rowcount"></param>
        /// <param name="code"></param>
        private void CopyRows(XmlElement source, XmlElement dest, int start, int fieldcount, int rowcount, string code)
        {
            if (debugTaxWise)
            {
                Log.DebugFormat("CopyRows copying {0} rows of {1} field(s) from {2} into {3}",
                rowcount, fieldcount, source.GetElementName(), dest.GetElementName());
            }
            // Create a buffer used to load data, which will then get saved to the record as needed
            var data = new string[fieldcount];
            // Unlike SplitRows, every row is passed to AppendRow, even when all its fields are
            // blank, together with code, which may be null.
            for (int rowIdx = 0; rowIdx < rowcount; rowIdx++)
            {
                // figure out the start in the datafile of this specific row
                var rowStart = start + (rowIdx * fieldcount);
                for (int fieldIdx = 0; fieldIdx < fieldcount; fieldIdx++)
                {
                    // extract the fields from the datafile
                    data[fieldIdx] = source.GetFieldData(rowStart + fieldIdx);
                }
                dest.AppendRow(data, code);
            }
        }

        /// <summary>
        /// Overload without a code; passes null.
        /// </summary>
        private void CopyRows(XmlElement source, XmlElement dest, int start, int fieldcount, int rowcount)
        {
            CopyRows(source, dest, start, fieldcount, rowcount, null);
        }

        private void ProcessRentalResidentNonres(XmlElement element)
        {
            // Rental properties 1 to 3.
            for (int i = 1; i < 4; i++)
            {
                ProcessRentalResidentNonres(element, i);
            }
        }

        private void ProcessRentalResidentNonres(XmlElement element, int instance)
        {
            // Field 207 + n is the owner indicator and field 229 + n the property state, so
            // property 2 uses fields 209 and 231. These are the targets of source fields 83 and 84
            // in RentalSheetMaps.
            var domesticIndicator = element.GetFieldData(207 + instance);
            var resstate = element.GetFieldData(229 + instance);
            // S picks the spouse's resident state, and anything else the taxpayer's. A matching or
            // blank state fills RESn and clears NONRESn; any other state does the reverse.
            var desiredstate = domesticIndicator == "S" ? sSResSt : sTResSt;
            if (resstate == desiredstate || resstate.IsEmptyOrWhitespace())
            {
                element.SetAttribute("RES" + instance, desiredstate);
                element.SetAttribute("NONRES" + instance, "");
            }
            else
            {
                element.SetAttribute("RES" + instance, "");
                element.SetAttribute("NONRES" + instance, resstate);
            }
        }

        /// <summary>
        /// Copies the mapped fields of a rental worksheet into its parent form, creating the
        /// parent form when it is not present.
        /// </summary>
        /// <param name="element"></param>
        private void ProcessRentalWorksheet(XmlElement element)
        {
            // Uses the NAME attribute rather than the walk's formName; for ABFH it still reads
            // ABFH here, because the rename to AABB comes afterwards.
            var formName = element.GetAttribute("NAME");
            int instance;
            if (!int.TryParse(element.GetAttribute("INSTANCEMAJOR"), out instance))
            {
                instance = 0;
            }
            Log.DebugFormat("ProcessRentalWorksheet called for {0} instance {1}", formName, instance);

            // Without both a PARENTFORM and a PARENTMULT field, nothing is copied.
            var parentFormElement = (XmlElement)element.SelectSingleNode("FIELD[@NAME=\"PARENTFORM\"]");
            if (parentFormElement == null)
            {
                Log.Debug("PARENTFORM node is null - returning");
                return;
            }
            // DATA of the PARENTFORM field, which the renaming step may already have changed.
            var parentForm = parentFormElement.GetAttribute("DATA");

            var parentMultElement = (XmlElement)element.SelectSingleNode("FIELD[@NAME=\"PARENTMULT\"]");
            if (parentMultElement == null)
            {
                Log.Debug("PARENTMULT node is null - returning");
                return;
            }
            int parentInstance;
            // A parent instance that does not parse becomes 0.
            if (!int.TryParse(parentMultElement.GetAttribute("DATA"), out parentInstance))
            {
                parentInstance = 0;
            }

            // AACI never appears, so refer to the next AACG instead
            if (parentForm == "AACI")
            {
                parentForm = "AACG";
                parentInstance++;
            }
            Log.DebugFormat("Parent form is {0} instance {1}", parentForm, parentInstance);

            // Only worksheets named in RentalSheetMaps copy data. The parent is looked up by name
            // and instance among the root's forms and created empty at the end of the root when
            // missing.
            if (RentalSheetMaps.ContainsKey(formName))
            {
                var fieldMap = RentalSheetMaps[formName];
                var parentPath = "/TAXRETURN/TAXFORM[@NAME=\"" + parentForm + "\"][@INSTANCEMAJOR=\"" + parentInstance.ToString() + "\"]";
                var parent = (XmlElement)element.OwnerDocument.SelectSingleNode(parentPath);
                if (parent == null)
                {
                    Log.DebugFormat("Cannot find parent on path {0} - creating a new one", parentPath);
                    parent = element.OwnerDocument.CreateElement("TAXFORM");
                    parent.SetAttribute("NAME", parentForm);
                    parent.SetAttribute("INSTANCEMAJOR", parentInstance.ToString());
                    Log.DebugFormat("Cannot find parent on path {0} - appending", parentPath);
                    element.ParentNode.AppendChild(parent);
                }

                // Each mapped source field that has DATA overwrites or creates its target field;
                // for AAKJ, field 82 lands in parent field 27 and field 73 in field 179. A source
                // field without DATA leaves its target unchanged.
                foreach (int sourceField in fieldMap.Keys)
                {
                    var sourceElement = (XmlElement)element.SelectSingleNode("FIELD[@NAME=\"" + sourceField.ToString() + "\"]");
                    if (sourceElement != null && sourceElement.HasAttribute("DATA"))
                    {
                        var value = sourceElement.Attributes["DATA"].Value;
                        var targetElement = (XmlElement)parent.SelectSingleNode("FIELD[@NAME=\"" + fieldMap[sourceField].ToString() + "\"]");
                        if (targetElement == null)
                        {
                            Log.DebugFormat("Creating new field {1} from {0} and setting value to {2}", sourceField, fieldMap[sourceField], value);
                            targetElement = parent.OwnerDocument.CreateElement("FIELD");
                            targetElement.SetAttribute("NAME", fieldMap[sourceField].ToString());
                            targetElement.SetAttribute("DATA", value);
                            parent.AppendChild(targetElement);
                        }
                        else
                        {
                            Log.DebugFormat("Updating new field {1} from {0} and changing value to {2}", sourceField, fieldMap[sourceField], value);
                            targetElement.SetAttribute("DATA", value);
                        }
                    }
                }

                // Recomputes the parent's RESn and NONRESn attributes, since fields 208 to 210 and
                // 230 to 232 may have just changed.
                ProcessRentalResidentNonres(parent);
            }
        }

        /// <summary>
        /// Fifty rows of three fields from field 1 go into the child form called name, created if
        /// needed, with code passed along for each row.
        /// </summary>
        private void ProcessBalanceSheet(XmlElement element, string name, string code)
        {
            var childElement = element.GetOrAddForm(name);
            CopyRows(element, childElement, 1, 3, ADDLDEP_ROWS, code);
        }
        private void ProcessBalanceSheet(XmlElement element, string name)
        {
            ProcessBalanceSheet(element, name, null);
        }

        /// <summary>
        /// Given a 4-character form name from TW, convert it to a numerical #
        /// which we can use for sorting forms.
        /// </summary>
        /// <param name="sForm"></param>
        /// <returns></returns>
        private int FormNameToNumber(string sForm)
        {
            Int32 digit1 = 0;
            Int32 digit2 = 0;
            Int32 digit3 = 0;
            Int32 digit4 = 0;
            Int32 iNumber = 0;

            // Each of the first four characters is taken as a base-16 digit, with A as 0 and P as
            // 15, so the name needs at least four characters.
            digit1 = sForm[0] - 'A';
            digit2 = sForm[1] - 'A';
            digit3 = sForm[2] - 'A';
            digit4 = sForm[3] - 'A';

            if (digit1 < 0 || digit1 > 15 ||
                digit2 < 0 || digit2 > 15 ||
                digit3 < 0 || digit3 > 15 ||
                digit4 < 0 || digit4 > 15)
            {
                if (debugTaxWise)
                {
                    Log.DebugFormat("FormNameToNumber: cannot compute for form {0} ({1} {2} {3} {4})", sForm, digit1, digit2, digit3, digit4);
                }
                return 0;
            }

            // For example, AABF gives digits 0, 0, 1 and 5, so 0 + 0 + 16 + 5 = 21, and AAGK gives
            // 6 * 16 + 10 = 106. A character outside A to P, such as the digits in 1120, makes the
            // result 0.
            iNumber = digit1 * 16 * 16 * 16;
            iNumber += (digit2 * 16 * 16);
            iNumber += (digit3 * 16);
            iNumber += digit4;

            if (debugTaxWise)
            {
                Log.DebugFormat("FormNameToNumber {0} = {1} {2} {3} {4} = {5}", sForm, digit1, digit2, digit3, digit4, iNumber);
            }

            return iNumber;
        }

        /// <summary>
        /// Takes the tax type and product type from currentReturn, so it needs that property to be
        /// set.
        /// </summary>
        private string FormRename(string sForm)
        {
            var sTaxType = currentReturn.GetTaxType();
            ProductTypes productType = currentReturn.productType;

            return FormRename(sForm, sTaxType, productType);
        }

        /// <summary>
        /// Example for a 1120 return: AAAB is in the 1120 map and becomes 1120; AAEL is not, so the
        /// Business map turns it into 1125E; AAGK falls through to Common and becomes ASSET. For
        /// individual returns the 1040 map has only an empty-name entry and there is no Individual
        /// map, so only Common names change.
        /// </summary>
        private string FormRename(string sForm, string sTaxType, ProductTypes prodType)
        {
            string sNewForm = sForm;

            if (TaxformRename.ContainsKey(sTaxType) && TaxformRename[sTaxType].ContainsKey(sForm))
            {

                sNewForm = TaxformRename[sTaxType][sForm];
                if (debugTaxWise)
                {
                    Log.DebugFormat("FormRename using Tax Type '{0}' map", sTaxType);
                }

            }
            else if (TaxformRename.ContainsKey(prodType.ToString()) && TaxformRename[prodType.ToString()].ContainsKey(sForm))
            {

                sNewForm = TaxformRename[prodType.ToString()][sForm];
                if (debugTaxWise)
                {
                    Log.DebugFormat("FormRename using Product Type '{0}' map", prodType);
                }

            }
            else if (TaxformRename.ContainsKey("Common") && TaxformRename["Common"].ContainsKey(sForm))
            {

                sNewForm = TaxformRename["Common"][sForm];
                if (debugTaxWise)
                {
                    Log.Debug("FormRename using Common map");
                }

            }
            // Every actual rename is logged, even without debug mode.
            if (debugTaxWise || sNewForm != sForm)
            {
                Log.DebugFormat("FormRename returning '{0}' for form '{1}', Tax Type '{2}', productType '{3}'", sNewForm, sForm, sTaxType, prodType.ToString());
            }
            return sNewForm;
        }

        /// <summary>
        /// True when the two names are equal directly, or after renaming either one or both. For
        /// example, isForm of AAEB and 4562 is true because Common maps AAEB to 4562. Each
        /// FormRename call here reads currentReturn.
        /// </summary>
        private bool isForm(string sForm, string sForm2)
        {
            if (sForm == sForm2)
            {
                return true;
            }
            if (sForm == FormRename(sForm2))
            {
                return true;
            }
            if (FormRename(sForm) == sForm2)
            {
                return true;
            }
            if (FormRename(sForm) == FormRename(sForm2))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Builds the activity key: a group or activity prefix, a space, the instance as three
        /// digits, the property, a space and the description. Assets whose form is 4562, by either
        /// name, are keyed by their grandparent instead.
        /// </summary>
        private string BuildActivity(string Form, string Instance, string Property, string Desc, string GrandParentForm, string GrandParentInstance)
        {
            string Activity = "ACT0";

            if (isForm(Form, "4562"))
            {
                Log.DebugFormat("BuildActivity: Parent form is 4562.  Using grandparent form instead.");
                Form = GrandParentForm;
                Instance = GrandParentInstance;
            }

            int iInstance = 0;
            if (!int.TryParse(Instance, out iInstance))
            {
                // A blank or non-numeric instance counts as 1.
                Log.DebugFormat("BuildActivity: Associating asset to instance 1 as instance '{0}' is invalid.  This is normal", Instance);
                iInstance = 1;
            }

            // Individual returns map four forms to ACT1 to ACT4. Any other form returns
            // DO_NOT_MAP, with no instance or description appended.
            if (currentReturn.productType == ProductTypes.Individual)
            {
                // Form 1040 assets
                switch (Form)
                {
                    case "AACC":
                        Activity = "ACT1";
                        break;

                    case "AACJ":
                        Activity = "ACT2";
                        break;

                    case "AACG":
                        {
                            Activity = "ACT3";

                            // A property such as (A) rental worksheet is cut to its second
                            // character, A, so AACG instance 2 gives ACT3 002A followed by the
                            // description.
                            if (Property.Length > 1)
                            {
                                Log.DebugFormat("BuildActivity: Extracting second character from property value {0} for property calc", Property);
                                Property = Property.Substring(1, 1).ToUpper();
                            }
                        }
                        break;

                    case "AAEK":
                        Activity = "ACT4";
                        break;

                    default:
                        Log.DebugFormat("BuildActivity: Activity is not mapped for individual form {0}, intance {1}, property {2}.  Will not be output.", Form, iInstance, Property);
                        return "DO_NOT_MAP";
                }
            }
            else
            {
                // Form 1120, 1120S, 1065 assets
                switch (Form)
                {
                    // Business keys start with a group number: 1 for main forms, statements and
                    // unmapped forms, 2 for the F, cost-of-goods and 8825 forms, and 3 for
                    // vehicles. The trailing space in each prefix, plus the space added at the
                    // end, leaves two spaces before the instance.
                    case "1120":
                        // Group 1, Order S1
                        Activity = "1 ACT1 ";
                        break;

                    case "1120S":
                        // Group 1, Order S2
                        Activity = "1 ACT2 ";
                        break;

                    case "1065":
                        // Group 1, Order S3
                        Activity = "1 ACT3 ";
                        break;

                    case "INCS":
                        // Group 1, Income Statement
                        Activity = "1 FORM 1 " + Form;
                        break;

                    case "BALS":
                        // Group 1, Balance Sheet
                        Activity = "1 FORM 2 " + Form;
                        break;

                    case "1065_F":
                    case "F":
                        // Group  2, Order S4
                        Activity = "2 ACT4 ";
                        break;

                    case "COGS":
                    case "1125A":
                    case "1125-A":
                        // Group 2, Order S5
                        Activity = "2 ACT5 ";
                        break;

                    case "8825":
                    case "8825_1":
                    case "8825_2":
                        // Group 2, Order S6 (special fixup)

                        Activity = "2 ACT6 ";
                        // For 8825 the property letter picks the instance, with A to D giving 1 to
                        // 4. On 8825_2 with instance 2 or more, the number is instance * 4 plus
                        // the letter's distance from D, so instance 2 with E gives 8 + 1 = 9.
                        // Instance 1 with (B) gives iInstance 2 and property 1B, so the key reads
                        // 2 ACT6, two spaces, 0021B and the description.
                        if (Property.Length > 1)
                        {
                            Log.DebugFormat("BuildActivity: Extracting second character from property value {0} for property calc", Property);
                            if (Form == "8825_2" && iInstance >= 2)
                            {
                                // special case - order by form then by instance
                                iInstance = (iInstance * 4);
                                iInstance = iInstance + (Property[1] - 'D');
                            }
                            else
                            {
                                iInstance = (Property[1] - 64); // A => 1, B => 2, C => 3, D => 4
                            }
                            Property = Instance + Property.Substring(1, 1).ToUpper();  // this is only the row number
                        }
                        break;

                    case "V":
                        // Group 3, no order
                        Activity = "3 ACT0 ";
                        break;

                    default:
                        // Unmapped business forms stay in group 1. Without a description the key
                        // names the form; with a description it falls under ACTMAIN.
                        if (String.IsNullOrWhiteSpace(Desc))
                        {
                            Log.DebugFormat("BuildActivity: Activity is not mapped for business form '{0}', instance '{1}', property '{2}' and desc '{3}'.  Will be at end of group 1.", Form, iInstance, Property, Desc);
                            Activity = "1 NO ACTIVITY FOR FORM '" + Form + "' ";
                        }
                        else
                        {
                            Log.DebugFormat("BuildActivity: Asset activity is not mapped for business form '{0}', instance '{1}', property '{2}' and desc '{3}'.  Will be at end of group 1 main forms.", Form, iInstance, Property, Desc);
                            Activity = "1 ACTMAIN ";
                        }
                        break;
                }
            }

            // Structure: Activity, then instance, property and description
            Activity = Activity + " " + iInstance.ToString("000") + Property + " " + Desc;
            Log.DebugFormat("BuildActivity: Activity is '{0}' for form '{1}', intance '{2}', property '{3}', description '{4}'", Activity ?? "<NULL>", Form ?? "<NULL>", Instance ?? "<NULL>", Property ?? "<NULL>", Desc ?? "<NULL>");
            return Activity;
        }

        #region IImporter

        /// <summary>
        /// Compute function - performs asset class/method/convention/recovery mappings,
        /// activity building, bonus depreciation and form renaming for the formula given.
        /// </summary>
        /// <param name="elForm"></param>
        /// <param name="formula"></param>
        /// <param name="args"></param>
        public string Compute(XmlElement elForm, string formula, params string[] args)
        {
            Log.DebugFormat("TaxWiseImporter.Compute called for formula {0}", formula);

            // The 80 percent bonus rate used by the BONUS branch.
            decimal decRate = new decimal(0.8);
            string sArg1 = "";
            string sArg2 = "";
            string sArg3 = "";
            string sArg4 = "";
            string sArg5 = "";
            string sArg6 = "";
            string sArg7 = "";
            decimal decBusUse = 100.0m;
            decimal ptgminimumbusinessmiles = 100.0m;
            bool bNeedLog = false;
            string[] formulaParts;

            // The formula is uppercased and split on dots, so asset.class becomes ASSET and CLASS.
            // The first part picks the branch and, for ASSET, the second part picks the value
            // returned.
            formulaParts = formula.ToUpper().Split('.');

            // Trim all parameters
            Int32 j;
            // Null arguments become empty strings and all arguments are trimmed in place; when the
            // caller passes an array, its elements change too.
            for (j = 0; j < args.Length; j++)
            {
                if (args[j] == null) args[j] = "";
                args[j] = args[j].Trim();
                Log.DebugFormat("ARG{0} = '{1}'", j, args[j]);
            }

            switch (formulaParts[0])
            {
                case "ASSET":

                    // Create individual columns from the single formula in TW
                    String method = "",
                        year = "",
                        conv = "";
                    decimal decYear = new decimal(0.0);

                    if (formulaParts.Length > 1)
                    {
                        Log.Debug("ASSET processing");

                        // The arguments are the method, the recovery period and the convention, in
                        // that order; any missing one is treated as empty.
                        if (args.Length > 0)
                        {
                            method = args[0];
                        }
                        else
                        {
                            method = "";
                        }

                        if (args.Length > 1)
                        {
                            year = args[1];
                        }
                        else
                        {
                            year = "";
                        }

                        if (args.Length > 2)
                        {
                            conv = args[2];
                        }
                        else
                        {
                            conv = "";
                        }

                        // A numeric period is normalised to at most one decimal, so 7.0 becomes 7
                        // and 27.50 becomes 27.5, matching the case labels below. A blank period
                        // becomes 1.
                        if (decimal.TryParse(year, out decYear))
                        {
                            year = decYear.ToString("#0.#");
                        }

                        if (year == "")
                        {
                            year = "1";
                        }

                        var Class = "";
                        var GDS = year;
                        var ADS = year;
                        var Method = "S/L";
                        // GDS and ADS both start as the period; the method starts as S/L, and the
                        // convention as HY when none is given.
                        var Conv = (conv == "" ? "HY" : conv);

                        // A CLASS attribute on the form, such as the activity code set for
                        // vehicles, wins over every rule below, since they all run only while
                        // Class is empty.
                        if (elForm.GetAttribute("CLASS").NotEmptyOrWhitespace())
                        {
                            Class = elForm.GetAttribute("CLASS");
                        }


                        // The rules are tried in order, and the first one that sets Class ends the
                        // matching because every later rule checks for an empty Class. ACRS always
                        // sets a class: 15, 18 and 19 years give 15, 16 and 17 with MM, and
                        // anything else gives 98. The method becomes ACR.
                        if (Class == "" && method == "ACRS")
                        {
                            switch (year)
                            {
                                case "15":
                                    Class = "15";
                                    Conv = "MM";
                                    break;

                                case "18":
                                    Class = "16";
                                    Conv = "MM";
                                    break;

                                case "19":
                                    Class = "17";
                                    Conv = "MM";
                                    break;

                                default:
                                    Class = "98";
                                    break;
                            }

                            Method = "ACR";
                        }

                        if (Class == "")
                        {
                            // ACRS SL, ADS and ADS/SL give class 98 with S/L, except ADS with a
                            // period of 25 or less, which uses 150. A non-numeric period parses as
                            // 0 and so also gives 150.
                            if (method == "ACRS SL" || method == "ADS" || method == "ADS/SL")
                            {
                                Class = "98";
                                Method = "S/L";

                                if (method == "ADS")
                                {
                                    decimal.TryParse(year, out decYear);
                                    if (decYear <= 25)
                                    {
                                        Method = "150";
                                    }
                                }
                            }
                        }

                        // ALTACRS only matches with a 5-year period and HY; other ALTACRS assets
                        // fall through every later rule and end at class 99 with S/L.
                        if (Class == "" && method == "ALTACRS" && year == "5" && Conv == "HY")
                        {
                            Class = "98";
                            Method = "S/L";
                        }

                        // AMORTIZ: 5, 7, 15 and 30 years give classes 90, 94, 93 and 91 with MM,
                        // and any other period gives 99. The method is always S/L.
                        if (Class == "" && method == "AMORTIZ")
                        {
                            switch (year)
                            {
                                case "5":
                                    Class = "90";
                                    Conv = "MM";
                                    break;

                                case "7":
                                    Class = "94";
                                    Conv = "MM";
                                    break;

                                case "15":
                                    Class = "93";
                                    Conv = "MM";
                                    break;

                                case "30":
                                    Class = "91";
                                    Conv = "MM";
                                    break;

                                default:
                                    Class = "99";
                                    break;
                            }

                            Method = "S/L";
                        }

                        // MACRS 150 with HY maps 3, 5, 7, 10, 15 and 30 years to classes 60, 61,
                        // 65, 81, 10 and 82; another period or convention gives 98. The method is
                        // always 150.
                        if (Class == "" && method == "MACRS 150")
                        {
                            if (Conv == "HY")
                            {
                                switch (year)
                                {
                                    case "3":
                                        Class = "60";
                                        break;

                                    case "5":
                                        Class = "61";
                                        break;

                                    case "7":
                                        Class = "65";
                                        break;

                                    case "10":
                                        Class = "81";
                                        break;

                                    case "15":
                                        Class = "10";
                                        break;

                                    case "30":
                                        Class = "82";
                                        break;
                                }
                            }
                            if (Class == "")
                            {
                                Class = "98";
                            }
                            Method = "150";
                        }

                        // FARM with HY maps 3, 5, 7, 10 and 30 years to 60, 62, 65, 81 and 82. For
                        // any other period, or another convention, Class stays empty here and the
                        // next rule sets 98; FARM at 15 years with HY therefore ends as 98 with
                        // method 150.
                        if (Class == "" && method == "FARM" && Conv == "HY")
                        {
                            switch (year)
                            {
                                case "3":
                                    Class = "60";
                                    break;

                                case "5":
                                    Class = "62";
                                    break;

                                case "7":
                                    Class = "65";
                                    break;

                                case "10":
                                    Class = "81";
                                    break;

                                case "30":
                                    Class = "82";
                                    break;
                            }

                            Method = "150";
                        }


                        if (Class == "" && method == "FARM")
                        {
                            Class = "98";
                            Method = "150";
                        }


                        // L I HSG at 27.5 years with MM is class 12 with an ADS period of 40 and
                        // S/L; every other L I HSG asset is 98 with 150.
                        if (Class == "" && method == "L I HSG" && year == "27.5" && Conv == "MM")
                        {
                            Class = "12";
                            ADS = "40";
                            Method = "S/L";
                        }

                        if (Class == "" && method == "L I HSG")
                        {
                            Class = "98";
                            Method = "150";
                        }

                        // MACRS sets method and convention together with the class: 3, 5, 7 and 10
                        // years use 200 and HY, while 27.5, 31.5 and 39 years use S/L and MM.
                        // MACRS at 7.0 with a blank convention gives class 4, method 200, GDS 7,
                        // ADS 7 and HY. Other periods give 98 with 150.
                        if (Class == "" && method == "MACRS")
                        {
                            switch (year)
                            {
                                case "3":
                                    Class = "30";
                                    Method = "200";
                                    Conv = "HY";
                                    break;

                                case "5":
                                    Class = "2";
                                    Method = "200";
                                    Conv = "HY";
                                    break;

                                case "7":
                                    Class = "4";
                                    Method = "200";
                                    Conv = "HY";
                                    break;

                                case "10":
                                    Class = "40";
                                    Method = "200";
                                    Conv = "HY";
                                    break;

                                case "27.5":
                                    Class = "12";
                                    Method = "S/L";
                                    Conv = "MM";
                                    break;

                                case "31.5":
                                    Class = "13";
                                    Method = "S/L";
                                    Conv = "MM";
                                    break;

                                case "39":
                                    Class = "14";
                                    Method = "S/L";
                                    Conv = "MM";
                                    break;
                            }

                            if (Class == "")
                            {
                                Class = "98";
                                Method = "150";
                            }
                        }

                        // SL at 3 years is class 1, and any other SL period is 98; both use S/L.
                        if (Class == "" && method == "SL" && year == "3")
                        {
                            Class = "1";
                            Method = "S/L";
                        }

                        if (Class == "" && method == "SL")
                        {
                            Class = "98";
                            Method = "S/L";
                        }

                        // MACRS SL with HY, which includes a blank convention: 27.5, 31 and 39
                        // years give 12, 13 and 14 with MM, and the last two also set ADS to 40.
                        if (Class == "" && method == "MACRS SL" && Conv == "HY")
                        {
                            switch (year)
                            {
                                case "27.5":
                                    Class = "12";
                                    Method = "S/L";
                                    Conv = "MM";
                                    break;

                                case "31":
                                    Class = "13";
                                    ADS = "40";
                                    Method = "S/L";
                                    Conv = "MM";
                                    break;

                                case "39":
                                    Class = "14";
                                    ADS = "40";
                                    Method = "S/L";
                                    Conv = "MM";
                                    break;
                            }
                        }

                        // MACRS SL at 7 years with HY is 98 with 150; other MACRS SL assets not
                        // matched above end at class 99 with S/L.
                        if (Class == "" && method == "MACRS SL" && year == "7" && Conv == "HY")
                        {
                            Class = "98";
                            Method = "150";
                        }

                        // handle nondepreciable items
                        if (Class == "")
                        {
                            // LAND and NON-DEPR get class 89 with the convention, method and both
                            // periods blank.
                            if (method == "LAND" || method == "NON-DEPR")
                            {
                                Class = "89";
                                Conv = "";
                                Method = "";
                                GDS = "";
                                ADS = "";
                            }
                        }

                        // Default class when nothing else applies
                        if (Class == "")
                        {
                            // Any asset no rule matched gets class 99, with the method still S/L
                            // unless a rule changed it.
                            Class = "99";
                        }

                        // Return as request by caller
                        switch (formulaParts[1])
                        {
                            case "CLASS": return Class;
                            case "METH": return Method;
                            case "GDS": return GDS;
                            case "ADS": return ADS;
                            case "CONV": return Conv;
                            default:
                                Log.WarnFormat("Compute: Subformula paraeter '{0}' does not exist.  Specified formula: {1}",
                                    formulaParts[1], formula);
                                return "";
                        }
                    }
                    else
                    {
                        // A bare ASSET formula, with no part after the dot, returns an empty
                        // string.
                        Log.WarnFormat("Compute: Formula '{0}' requires a second parameter for return value", formula);
                        return "";
                    }

                case "ACTIVITY":

                    var pForm = "";
                    var pInstance = "";
                    var pProperty = "";
                    var pDesc = "";
                    var pGPForm = "";
                    var pGPInstance = "";

                    // The arguments are form, instance, property, description, grandparent form
                    // and grandparent instance; missing ones are empty.
                    if (args.Length > 0)
                    {
                        pForm = args[0];
                    }

                    if (args.Length > 1)
                    {
                        pInstance = args[1];
                    }

                    if (args.Length > 2)
                    {
                        pProperty = args[2];
                    }

                    if (args.Length > 3)
                    {
                        pDesc = args[3];
                    }

                    if (args.Length > 4)
                    {
                        pGPForm = args[4];
                    }

                    if (args.Length > 5)
                    {
                        pGPInstance = args[5];
                    }

                    return BuildActivity(pForm, pInstance, pProperty, pDesc, pGPForm, pGPInstance);


                case "BONUS":

                    // Compute bonus depreciation

                    if (args.Length > 0)
                    {
                        sArg1 = args[0];
                    }

                    if (args.Length > 1)
                    {
                        sArg2 = args[1];
                    }

                    if (args.Length > 2)
                    {
                        sArg3 = args[2];
                    }

                    if (args.Length > 3)
                    {
                        sArg4 = args[3];
                    }

                    if (args.Length > 4)
                    {
                        sArg5 = args[4];
                    }

                    if (args.Length > 5)
                    {
                        sArg6 = args[5];
                    }

                    if (args.Length > 6)
                    {
                        sArg7 = args[6];
                    }

                    // Arguments: 1 is the special code, 2 the basis, 3 the date, 4 a value
                    // compared with 4 and 2, 5 a true or false flag read into bNeedLog, 6 the
                    // business-use miles percent and 7 the business-use percent.
                    decimal amountthatqualifies = 0;

                    Log.DebugFormat("COMPUTE BONUS: Special '{0}', Basis '{1}', Date '{2}', VehicleInfo '{3}', IsVehicle '{4}'", 
                        sArg1 ?? "<null>", 
                        sArg2 ?? "<null>", 
                        sArg3 ?? "<null>",
                        sArg4 ?? "<null>", 
                        sArg5 ?? "<null>");

                    // A basis that is not a number, or a date that does not start with
                    // Util.TAX_YEAR, gives an empty result.
                    if (!decimal.TryParse(sArg2, out amountthatqualifies))
                    {
                        Log.DebugFormat("COMPUTE BONUS: '{0}' cannot be parsed as decimal.", sArg2);
                        return "";
                    }

                    if (!sArg3.StartsWith(Util.TAX_YEAR))
                    {
                        Log.DebugFormat("COMPUTE BONUS: '{0}' is not in the current year ({1}).", sArg3, Util.TAX_YEAR);
                        return "";
                    }

                    // bool.TryParse accepts true or false in any letter case; anything else leaves
                    // bNeedLog false.
                    bool.TryParse(sArg5, out bNeedLog);

                    // Only special code 1 produces an amount: 80 percent of the basis, scaled by a
                    // business-use fraction.
                    if (sArg1 == "1")
                    {
                        Log.DebugFormat("COMPUTE BONUS: Special {0}, compute at ltd or 80%", sArg1);

                        // Apply the bonus rate
                        decimal result = (decRate * amountthatqualifies);

                        // Apply the vehicle limitation when the vehicle is logged

                        if (bNeedLog)
                        {
                            // Values other than 4 and 2 in argument 4 cap the bonus at
                            // Util.SPC_DEPR_LTDVEHICLEMAX before the business-use scaling.
                            var isASpecificClass = false;

                            if (sArg4 != "4" && sArg4 != "2")
                            {
                                isASpecificClass = true;
                            }

                            // The miles percent defaults to 100 when it is not numeric; below 50
                            // the result is empty.
                            if (!decimal.TryParse(sArg6, out ptgminimumbusinessmiles))
                            {
                                Log.DebugFormat("COMPUTE BONUS: @BUSUSEMILES '{0}' cannot be parsed as decimal.", sArg6);
                                ptgminimumbusinessmiles = 100.0m;
                            }

                            // return nothing if business use is less than 50 percent

                            if (ptgminimumbusinessmiles < 50)
                            {
                                return "";
                            }

                            // business use as a fraction
                            ptgminimumbusinessmiles = (ptgminimumbusinessmiles / 100.0m);

                            // compute bonus based on business use
                            if (isASpecificClass)
                            {

                                // For example, a basis of 10000 at 75 percent gives 8000, capped
                                // when the limit is lower, then times 0.75, so 6000 without the
                                // cap. ToString with ## rounds to a whole number and gives an
                                // empty string for zero.
                                result = Math.Min(result, Util.SPC_DEPR_LTDVEHICLEMAX) * ptgminimumbusinessmiles;
                                return result.ToString("##");

                            }
                            else
                            {

                                // no limitation applied, only the business use percentage
                                result = (result * ptgminimumbusinessmiles);

                                // Values 4 and 2 skip the cap, so 8000 at 75 percent gives 6000.
                                return result.ToString("##");
                            }


                        }
                        else
                        {

                            // Get business use as percent
                            if (!decimal.TryParse(sArg7, out decBusUse))
                            {
                                Log.DebugFormat("COMPUTE BONUS: @BUSUSE '{0}' cannot be parsed as decimal.", sArg7);
                                decBusUse = 100.0m;
                            }

                            decBusUse = (decBusUse / 100);

                            result = result * decBusUse;

                            return result.ToString("##");
                        }
                    }

                    if (sArg1 == "2")
                    {
                        // Code 2 is only logged; like any other code it ends with an empty result.
                        Log.DebugFormat("COMPUTE BONUS: Special {0}, compute at 50%", sArg1);
                    }
                    Log.DebugFormat("COMPUTE BONUS: There is no special bonus for Special {0}", sArg1);
                    return "";

                // Same lookup as during GetReturn, but with the tax type and product type of
                // currentReturn.
                case "RENAME":

                    // Rename a form according to the rename maps
                    var sForm = "";
                    if (args.Length > 0)
                    {
                        sForm = args[0];
                    }
                    return FormRename(sForm, currentReturn.GetTaxType(), currentReturn.productType);
            }
            // An unknown formula name logs a warning, breaks into an attached debugger and returns
            // an empty string.
            Log.WarnFormat("COMPUTE: TaxWise formula '{0}' does not exist.  Specified formula: {1}", formulaParts[0], formula);
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Only pauses when a debugger is attached; otherwise the call just returns an
                // empty string.
                System.Diagnostics.Debugger.Break();
            }
            return "";
        }

        #endregion IImporter

        #region "CONSTANTS"

        /// <summary>
        /// Lookup tables added by reference to every return's Maps. CONVENTION turns codes 1 to 4
        /// into HY, MM, MQ and NO. TS turns owner codes into T, S or a space for joint, and TORS
        /// into 1, 2 or a space; TORS has no lowercase or NULL keys. ENTITY turns entity text into
        /// uppercase names and maps an empty entity to INDIVIDUAL.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _StaticMaps = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "CONVENTION", new Dictionary<string, string>
                {
                    {"1", "HY"},
                    {"2", "MM"},
                    {"3", "MQ"},
                    {"4", "NO"},
                }
            },
            {
                "TS", new Dictionary<string, string>
                {
                    {"T", "T"},
                    {"S", "S"},
                    {"J", " "},
                    {"t", "T"},
                    {"s", "S"},
                    {"j", " "},
                    {"1", "T"},
                    {"2", "S"},
                    {"3", " "},
                    {"NULL", "T"},
                }
            },
            {
                "TORS", new Dictionary<string, string>
                {
                    {"T", "1"},
                    {"S", "2"},
                    {"J", " "},
                    {"1", "1"},
                    {"2", "2"},
                    {"3", " "}
                }
            },
            {
                "ENTITY", new Dictionary<string, string>
                {
                    {"Individual", "INDIVIDUAL"},
                    {"Corporation", "CORPORATION"},
                    {"Estate", "ESTATE"},
                    {"Trust", "TRUST"},
                    {"Partnership", "PARTNERSHIP"},
                    {"Disregarded Enti", "DISREGARDED ENTITY"},
                    {"Exempt Organizat", "EXEMPT ORGANIZATION"},
                    {"Nominee I", "NOMINEE I"},
                    {"Nominee C", "NOMINEE C"},
                    {"Nominee F", "NOMINEE F"},
                    {"Nominee P", "NOMINEE P"},
                    {"Nominee DE", "NOMINEE DE"},
                    {"Nominee E", "NOMINEE E"},
                    {"Nominee IRA", "NOMINEE IRA"},
                    // An empty entity defaults to "INDIVIDUAL".
                    {"", "INDIVIDUAL"}
                }
            }
        };

        /// <summary>
        /// For each rental worksheet, maps a source field to a parent field. The three worksheets
        /// share their source fields and differ in their targets; for example, field 73 goes to
        /// 179, 180 or 181 and field 6 to 1001, 2001 or 3001, so each worksheet fills its own
        /// property's slots on the parent. The asset pass also uses these keys to recognise a
        /// rental-worksheet grandparent.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, int>> RentalSheetMaps = new Dictionary<string, Dictionary<int, int>>
        {
            {
                "AAKJ", new Dictionary<int, int>()
                {
                    {82, 27},
                    {81, 26},
                    {83, 208},
                    {99, 242},
                    {84, 230},
                    {98, 241},
                    {47, 1032},
                    {6, 1001},
                    {30, 1},
                    {73, 179},
                }
            },
            {
                "ABBI", new Dictionary<int, int>()
                {
                    {82, 29},
                    {81, 28},
                    {83, 209},
                    {99, 247},
                    {84, 231},
                    {98, 246},
                    {47, 1034},
                    {6, 2001},
                    {30, 2},
                    {73, 180},
                }
            },
            {
                "ABBJ", new Dictionary<int, int>()
                {
                    {82, 31},
                    {81, 30},
                    {83, 210},
                    {99, 252},
                    {84, 232},
                    {98, 251},
                    {47, 1036},
                    {6, 3001},
                    {30, 3},
                    {73, 181},
                }
            },
        };

        /// <summary>
        /// Rename maps keyed by the return's TAXTYPE, by a product type name, or Common; FormRename
        /// checks them in that order, so the tax-type entry wins when a name appears in several.
        /// The same source code maps differently per tax type: AACB becomes 1120_BAL_14 or
        /// 1120S_BAL_14 but 1065_BAL_13, and AAAN becomes HEADER for 1120 and 1120S but STATE-EST
        /// for 1065.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> TaxformRename = new Dictionary<string, Dictionary<string, string>>()
        {
            {
                "Common", new Dictionary<string, string>()
                {
                    { "AAGK", "ASSET" },
                    // direct mappings
                    { "AAEB", "4562" },
                    { "AAEC", "4562_P2" },
                    { "AAKG", "$SUMMARY" },     // price summary extra record
                    { "AAFK", "$PRICE" }        // price information
                }
            },
            {
                "1040", new Dictionary<string, string>()
                {
                    { "", "" }
                }
            },
            {
                "1120", new Dictionary<string, string>()
                {
                    // direct mappings
                    {"AAAB", "1120"},
                    {"AAAC", "1120_C"},
                    {"AAAE", "1120_JK"},
                    {"AAOJ", "1120_K"},
                    {"AAAF", "1120_L"},
                    {"AAAN", "HEADER"},
                    {"AADJ", "1120_M3_1"},
                    {"AADK", "1120_M3_2"},
                    {"AADL", "1120_M3_3"},
                    {"AAEK", "1120_1125A" },
                    { "AACH", "NOL" },
                    {"AABI", "STATE-EST"},
                    {"AADA", "BONUS_179"},
                    {"ABCK", "STM_M1L4"},
                    {"ABCO", "STM_M1L8"},
                    {"ABDA", "STM_M2L3"},
                    {"ABDB", "STM_M2L6"},
                    {"AABM", "1120_BAL"},
                    {"AABP", "1120_BAL_6"},
                    {"AACA", "1120_BAL_9"},
                    {"AACB", "1120_BAL_14"},
                    {"AACC", "1120_BAL_18"},
                    {"AACD", "1120_BAL_21"},
                    {"AACE", "1120_BAL_24"},
                    {"AACF", "1120_BAL_26"},
                    { "ABGG", "1120_G" },
                    {"AACP", "1120_N" },
                    {"AAAP", "4626" },
                    {"AACG", "4262_ACE" },
                    // DNC forms
                    {"AACJ", "1120_F_DNC" },
                    {"AACK", "1120_F_P2_DNC" }
                }
            },
            {
                "1120S", new Dictionary<string, string>()
                {
                    // direct mappings
                    {"AAAB", "1120S"},
                    {"AAAC", "1120S_B"},
                    {"AAAE", "1120S_K"},
                    {"AAAF", "1120S_KL" },
                    {"AAED", "1120S_M1"},
                    {"AAAN", "HEADER"},
                    {"AABJ", "1120S_M3_1"},
                    {"AABK", "1120S_M3_2"},
                    {"AABL", "1120S_M3_3"},
                    {"ABME", "1120S_1125A" },
                    {"AABI", "STATE-EST" },
                    {"AACN", "BONUS_179"},
                    {"AACE", "STM_K_OTHRENTEXP"},
                    {"AABM", "1120S_BAL"},
                    {"AABP", "1120S_BAL_6"},
                    {"AACA", "1120S_BAL_9"},
                    {"AACB", "1120S_BAL_14"},
                    {"AACC", "1120S_BAL_18"},
                    {"AACD", "1120S_BAL_21"},
                    {"AACF", "1120S_BAL_25"},
                    {"AAAH", "1120S_K1"},
                    {"AAAI", "1120S_K1_ATT1"},
                    {"AABB", "1120S_K1_ATT2"},
                    {"AABH", "1120S_K1_ATT3"},
                    // DNC forms
                    {"AACJ", "1120S_F_DNC" },
                    {"AACK", "1120S_F_P2_DNC" }
                }
            },
            {
                "1065", new Dictionary<string, string>()
                {
                    // direct mappings
                    {"AAAB", "1065"},
                    {"AAAC", "1065_B"},
                    {"AABE", "1065_B2"},
                    {"AAAE", "1065_K"},
                    {"AAAF", "1065_L"},
                    {"AAAL", "HEADER"},
                    {"AAAO", "1065_M3_1"},
                    {"AABL", "1065_M3_2"},
                    {"AACH", "1065_M3_3"},
                    {"AAAH", "1065_K1"},
                    {"AAAI", "1120S_K1_ATT1"},
                    {"AABB", "1120S_K1_ATT2"},
                    {"AACG", "1120S_K1_ATT3"},
                    {"ABME", "1065_1125A" },
                    {"AAAN", "STATE-EST"},
                    {"AACM", "BONUS_179"},
                    {"AABH", "STM_K_OTHRENTEXP"},
                    {"AABM", "1065_BAL"},
                    {"AABP", "1065_BAL_6"},
                    {"AACA", "1065_BAL_8"},
                    {"AACB", "1065_BAL_13"},
                    {"AACC", "1065_BAL_17"},
                    {"AACD", "1065_BAL_20"},
                    {"AACJ", "1065_F" },
                    {"AACK", "1065_F_P2" },
                    {"AABC", "1065_F_EXP" },
                }
            },
            {
                "Business", new Dictionary<string, string>()
                {
                    { "ABIA", "4562_SUM" },
                    { "AAEL", "1125E" },
                    { "AAAL", "2220_P1" },
                    { "AAAM", "2220_P2" },
                    { "AAEA", "4255" },
                    { "AAAD", "SCRATCHPAD" },
                    { "AAAJ", "8825_1" },
                    { "AAAK", "8825_2" }
                }
            }
        };

        private static readonly string[] VehicleClasses =
        {
            "Autos",
            "Buses",
            "Tractor",
            "Trailer",
            "Truck"
        };

        /// <summary>
        /// Resident states of the taxpayer and spouse, set by the AABF case and read by the AACC,
        /// AACJ and rental steps. They keep their values between GetReturn calls until the next
        /// AABF overwrites them.
        /// </summary>
        private string sTResSt;
        private string sSResSt;
        #endregion CONSTANTS

    }


}
