/*
 * Wraps one return as an XmlDocument together with its return ID, a normalized TIN, the importer
 * and optional lookup maps, and turns XPath-plus-operation specs into extracted values. Every
 * constructor funnels into one six-argument Initialize: string input is parsed to XML first, and
 * overloads without a product type pass ProductTypes.None. GetData selects nodes by XPath and
 * takes a base value from each element. It then runs a left-to-right chain of text, date, numeric,
 * mapping and compute operations, drawing on MapLookup, the "VAR" map through ReplaceVars, and
 * attribute reads. The attribute setters write into the same document, so later reads see those
 * changes, and instances order themselves by TIN.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml;
using System.Configuration;
using log4net;
using ConverterUtil;


namespace Importer
{
    /// <summary>
    /// This class encapsulates the return document that is being imported and provides a set of methods that the
    /// importer classes use to retrieve and convert data from the import XML document.
    /// </summary>
    public class ImportReturn : IComparable
    {
        /// <summary>
        /// Process-wide switch for the verbose debug logging in GetData and the attribute helpers.
        /// The string-data Initialize turns it on from the DebugImportReturn app setting, and
        /// nothing here turns it back off, so once one instance enables it every instance logs.
        /// </summary>
        private static bool debugImportReturn = false;
        /// <summary>
        /// Separate static switch for the two debug lines in MapLookup; it is not tied to the
        /// DebugImportReturn setting.
        /// </summary>
        private static bool debugImportReturnMap = false;
        /// <summary>
        /// Every instance logs to the shared "Importer" log4net logger.
        /// </summary>
        private ILog Log = LogManager.GetLogger("Importer");

        private char[] _InvalidChars = new char[] 
        { 
            (char)0, (char)1, (char)2, (char)3, (char)4, (char)5, (char)6, (char)7, (char)8, (char)9, 
            (char)10, (char)11, (char)12, (char)13, (char)14, (char)15, (char)16, (char)17, (char)18, 
            (char)19, (char)20, (char)21, (char)22, (char)23, (char)24, (char)25, (char)26, (char)27, 
            (char)28, (char)29, (char)30, (char)31 
        }; 

        /// <summary>
        /// Product type recorded at initialization; the constructors without a ProductTypes
        /// argument leave it at ProductTypes.None.
        /// </summary>
        public ConverterUtil.ProductTypes productType;

        /// <summary>
        /// Defines whether logging needs to indicate debug lines from ImportReturn for troubleshooting with maximum detail
        /// Debug flag should be set to false for Production environment/server due to performance impact
        /// </summary>
        public static bool isDebug()
        {
            // Reports the static flag, so the answer reflects whether any instance built from
            // string data so far saw DebugImportReturn set to true, not just this instance.
            return debugImportReturn;
        }

		#region Properties
		/// <summary>
		/// Gets the Xml iteration of the ImportReturn.
		/// </summary>
		public XmlDocument Data { get; private set; }

        /// <summary>
        /// Gets the Importer returnID associated with this instance.
        /// </summary>
        public string ReturnID { get; private set; }

		/// <summary>
		/// Gets the Tin associated with this instance.
		/// </summary>
		public string Tin { get; private set; }

		/// <summary>
		/// Gets the Importer Type (e.g. TaxWiz) that is being used to Import the ImportReturn
		/// </summary>
		public IImporter Importer { get; private set; }

        /// <summary>
        /// Gets the data conversion maps for mapping the input data to the data that gets saved.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Maps { get; private set; } 
		#endregion

		#region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the ImportReturn class for a given string data return.  String data will be used to populate 
        /// the ImportReturn's XML document
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        public ImportReturn(IImporter importer, string returnID, string tin, string data, Dictionary<string, Dictionary<string, string>> maps)
        {
            // Goes through the string Initialize, which reads the debug setting and parses the XML
            // before the shared validation stores the fields with product type None.
            this.Initialize(importer, returnID, tin, data, maps);
        }

        /// <summary>
        /// Initializes a new instance of the ImportReturn class for a given return document object
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        public ImportReturn(IImporter importer, string returnID, string tin, XmlDocument data, Dictionary<string, Dictionary<string, string>> maps)
        {
            // Uses the given document as it is without reparsing; the debug app setting is not
            // consulted on this path.
            this.Initialize(importer, returnID, tin, data, maps);
        }

        public ImportReturn(IImporter importer, string returnID, string tin, XmlDocument data, Dictionary<string, Dictionary<string, string>> maps, ProductTypes prodType)
        {
            // The only constructor that records a product type other than None; it goes straight
            // to the six-argument Initialize.
            this.Initialize(importer, returnID, tin, data, maps, prodType);
        }

        /// <summary>
        /// Initializes a new instance of the ImportReturn class for a given string data return.  String data will be used to populate 
        /// the ImportReturn's XML document.  The maps are set to null.
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        public ImportReturn(IImporter importer, string returnID, string tin, string data)
        {
            // Same as the string constructor with maps null, so any MAP operation in GetData
            // yields an empty string and ReplaceVars leaves text unchanged.
            this.Initialize(importer, returnID, tin, data, null);
        }

        /// <summary>
        /// Initializes a new instance of the ImportReturn class for a given return document object.  The data maps are set to null.
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        public ImportReturn(IImporter importer, string returnID, string tin, XmlDocument data)
        {
            // Document constructor with maps null; a null map set has the same effect on GetData
            // as in the string overload.
            this.Initialize(importer, returnID, tin, data, null);
        }

        /// <summary>
        /// Initialization method to instantiat a new instance of the ImportReturn class.  The passed in data is parsed to an
        /// XmlDocument instance and placed in the importeReturn XML property.
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        /// <param name="maps">The data conversion maps (for mapping input data to the data that we save.</param>
        private void Initialize(IImporter importer, string returnID, string tin, string data, Dictionary<string, Dictionary<string, string>> maps)
        {
            // Logged before any validation, so the return ID and TIN show up in the log even when
            // the call goes on to fail.
            this.Log.DebugFormat("Initializing ImportReturn for return ID '{0}', TIN '{1}' - Parsing XML", returnID, tin);

            // The setting is compared case-insensitively, so True or TRUE enable it; any other
            // value, or a missing key, leaves the static flag as it already was rather than
            // clearing it.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["DebugImportReturn"]) && ConfigurationManager.AppSettings["DebugImportReturn"].ToLower() == "true")
            {
                debugImportReturn = true;
            }

            // Checked before LoadXml so that a null string gives an argument exception instead of
            // a parser error.
            if (data == null)
            {
                throw new ArgumentNullException("Cannot initialize ImportReturn.  Data cannot be null");
            }

            // Parsing happens here so that the rest of initialization only ever deals with an
            // XmlDocument.
            XmlDocument xdata = new XmlDocument();
            try
            {
                xdata.LoadXml(data);
            }
            catch (Exception ex)
            {
                // Any parse failure, such as malformed or empty text, is rethrown as a plain
                // Exception whose message names the original exception type; the original stays
                // available as the inner exception.
                throw new Exception(ex.GetType().ToString() + " exception thrown loading XML data: " + ex.Message, ex);
            }

            // Hands off to the XmlDocument overload, which supplies ProductTypes.None before the
            // shared validation and assignment.
            this.Initialize(importer, returnID, tin, xdata, maps);
        }

        /// <summary>
        /// Initialization method to instantiat a new instance of the ImportReturn class.  The passed in data is parsed to an
        /// XmlDocument instance and placed in the importeReturn XML property.
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        /// <param name="maps">The data conversion maps (for mapping input data to the data that we save.</param>
        private void Initialize(IImporter importer, string returnID, string tin, XmlDocument data, Dictionary<string, Dictionary<string, string>> maps)
        {
            // The overloads without a product type default to None.
            Initialize(importer, returnID, tin, data, maps, ProductTypes.None); 
        }
        /// <summary>
        /// Initialization method to instantiat a new instance of the ImportReturn class.  The passed in data is parsed to an
        /// XmlDocument instance and placed in the importeReturn XML property.
        /// </summary>
        /// <param name="importer">The Importer subclass (e.g. TaxWiz) to be used for the import.</param>
        /// <param name="returnID">The return ID of the import.</param>
        /// <param name="tin">The tin of the linmport.</param>
        /// <param name="data">The data to import.</param>
        /// <param name="maps">The data conversion maps (for mapping input data to the data that we save.</param>
        private void Initialize(IImporter importer, string returnID, string tin, XmlDocument data, Dictionary<string, Dictionary<string, string>> maps, ProductTypes prodType)
        {
            this.Log.DebugFormat("Initializing ImportReturn for return ID '{0}', TIN '{1}' - Initializing", returnID, tin);

            // Importer and maps are allowed to be null; only the return ID, TIN and document are
            // required.
            if (returnID == null || tin == null || data == null)
            {
                throw new ArgumentNullException();
            }

            // Dashes are removed before validation, so a formatted TIN such as 12-3456789 becomes
            // 123456789 and passes the nine-digit check.
            if (tin.Contains('-'))
            {
                tin = tin.Replace("-", "");
            }

            // A TIN is kept only if it is exactly nine characters and every character is a digit;
            // the length test clears the flag first and the loop can only clear it further, never
            // set it back.
            bool isnumeric = true;
            if (tin.Length != 9)
            {
                isnumeric = false;
            }

            for (int i = 0; i < tin.Length; i++)
            {
                // Char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9.
                if (!Char.IsDigit(tin[i]))
                {
                    isnumeric = false;
                }
            }

            if (!isnumeric)
            {
                // Any TIN failing the check, for example 12345 or 12345678A, is replaced with
                // 999999999 rather than rejected, so all such returns compare equal in CompareTo.
                tin = "999999999";
            }

            // The properties get their values only here, after validation and TIN normalization;
            // their setters are private, so outside code cannot change them later.
            this.ReturnID = returnID;
            this.Tin = tin;
            this.Data = data;
            this.productType = prodType;
            this.Maps = maps;
            this.Importer = importer;
        }
		#endregion

		#region Xml Stuff
        #region GetData methods

        public List<DataItem> GetData(string formNode, string field, string fieldOps)
        {
            if (debugImportReturn)
            {
                Log.DebugFormat("GetData node '{0} field '{1}' ops '{2}'", formNode ?? "<NULL>", field ?? "<NULL>", fieldOps ?? "<NULL>");
            }

            List<DataItem> retval = new List<DataItem>();
            XmlNodeList nodes;
            List<string> ops = new List<string>();

            // Only field is mandatory; fieldOps may be null or empty and then contributes no
            // tokens.
            if (string.IsNullOrEmpty(field))
            {
                throw new ArgumentException("Invalid field sent into ImportReturn.GetData: " + (field == null ? "<NULL>" : "'" + field + "'"));
            }
            
            // Tokens are split on every comma with no quote handling and no trimming, so field
            // AMT,TRIM with fieldOps INT gives AMT, TRIM, INT, and a comma inside a quoted literal
            // splits it in two.
            ops.AddRange(field.Split(new char[]{','}));
            if (!string.IsNullOrEmpty(fieldOps))
            {
                ops.AddRange(fieldOps.Split(new char[] { ',' }));
            }

            try
            {
                // The namespace manager is new and has no prefixes registered, so formNode has to
                // be an XPath without namespace prefixes; evaluation errors are rethrown with the
                // form node in the message.
                nodes = this.Data.SelectNodes(formNode, new XmlNamespaceManager(this.Data.NameTable));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.GetType().Name + " thrown in GetData SelectNodes for formnode'" + formNode + "': " + ex.Message, ex);
            }

            // The foreach casts each selected node to XmlElement, so formNode is expected to
            // select elements only.
            foreach (XmlElement xmlElement in nodes)
            {
                // Get the basic starting value.
                List<string> localops = new List<string>(ops.Count);
                // Each element gets its own copy of the tokens because the @ and $ replacement
                // loops overwrite entries, and the shared ops list must stay intact for the next
                // element.
                localops.AddRange(ops);

                // Index of the next token to interpret; token 0 is only ever the base value and is
                // never dispatched as an operation.
                int i = 0;
                // Stays null when no base value is found; some operations below keep that null,
                // while others turn it into an empty string.
                string data = null;

                // Deal with positional parameters which may be hard coded into the field spec
                // this is for "LENGTH" field.xxx fields instructed for extraction per two numerical values - e.g. 002,003, etc.
                int start = 0;
                // Also reused by LEFT and ZEROPAD as their parsed width.
                int length = 0;

                // An 'occurrence' value hard coded in the field spec
                // points to additional occurrences in each node.
                // The occurrence number accompanies the spec that
                // directs extraction of the data from the node AND
                // optionally it accompanies defining a custom key
                // for recording the data associated with the ops
                // specified in a spec.
                int? occurrence = null;

                try
                {
                    // A single value in quotes means just return that value
                    if (field.StartsWith("\"") && field.EndsWith("\""))
                    {
                        // Applies only when the whole field is a single quoted token, because a
                        // field with operations after the quote does not end in a quote; the
                        // localops[0] check below then yields the same text. A field made of one
                        // quote character makes Substring throw, which the catch below logs.
                        data = field.Substring(1, field.Length - 2);
                    }

                    // A single value in quotes means just return that value
                    if (localops[0].StartsWith("\"") && localops[0].EndsWith("\""))
                    {
                        data = localops[0].Substring(1, localops[0].Length - 2);
                    }

                    // Replace variables in mapping fields with the actual variable values here
                    else if (localops[0].StartsWith("$"))
                    {
                        // A $ token as the base value becomes that text with VAR map
                        // substitutions; if no variable name matches, the token itself, dollar
                        // sign included, is the value.
                        data = this.ReplaceVars(localops[0]);
                    }
                    // Get the field's basic value
                    else if (!field.StartsWith("COMPUTE") && !field.StartsWith("@"))
                    {
                        // Any other token 0 is an XPath relative to the current element, and only
                        // its first match counts. An element yields its InnerText, an attribute
                        // yields its value, and any other node kind leaves data null. Fields
                        // starting with COMPUTE or @ skip this lookup; the @ case is filled by the
                        // attribute loop below.
                        XmlNode node = xmlElement.SelectSingleNode(localops[0]);
                        if (node != null)
                        {
                            if (node is XmlElement)
                            {
                                data = node.InnerText;
                            }

                            if (node is XmlAttribute)
                            {
                                data = node.Value;
                            }
                        }
                        node = null;
                    }
                }
                catch (Exception ex)
                {
                    // Errors while finding the base value, such as an invalid XPath in token 0,
                    // are only logged at debug level; processing goes on with data as it was,
                    // usually null.
                    Log.DebugFormat("{0} thrown in ImportReturn.GetData: {1}.  Field '{2}', Fieldspec '{3}'", ex.GetType().Name, ex.Message, field, localops[0]);
                }

                // Replace any variable references in our localops
                for (int j = 0; j < localops.Count; j++)
                {
                    // Every token beginning with @ is swapped for that attribute of the current
                    // element, so operations can work with node attributes; for example,
                    // IF,@CODE,Y compares data with the element's CODE value.
                    if (localops[j] != null && localops[j].StartsWith("@"))
                    {
                        if (debugImportReturn)
                        {
                            Log.DebugFormat("Processing parameter {0} for attribute replacement", j);
                        }
                        // GetAttribute strips the leading @ and returns null when the attribute is
                        // missing, which is what separates the two branches below.
                        string attr = GetAttribute(xmlElement, localops[j]);
                        if (attr != null)
                        {
                            if (debugImportReturn)
                            {
                                Log.DebugFormat("...'{0}' being replaced with '{1}'", localops[j], attr);
                            }

                            localops[j] = attr;

                            if (j == 0)
                            {
                                // A token-0 attribute becomes the base value; an attribute that is
                                // present but empty gives an empty string.
                                data = attr;
                            }
                        }
                        else
                        {
                            if (debugImportReturn)
                            {
                                Log.DebugFormat("Attribte replacement - Attribute {0} does not exist for field {1} in formula {2}", localops[j], formNode, field);
                            }
                            // A missing attribute turns the token into an empty string, so for
                            // token 0 data stays null while later operations see an empty
                            // argument.
                            localops[j] = "";
                        }
                    }
                }

                // Replace any variable references in our localops
                for (int j = 0; j < localops.Count; j++)
                {
                    // A $ anywhere in a token triggers substitution, so arguments and even a
                    // COMPUTE function name pass through the VAR map before dispatch; a token
                    // whose variable is not defined stays unchanged.
                    if (localops[j] != null && localops[j].Contains("$"))
                    {
                        localops[j] = ReplaceVars(localops[j]);
                    }
                }

                // Moves past token 0 so that the positional check below looks at the first token
                // after the base value.
                i++;

                // Get positional value
                if (localops.Count == i + 1 && int.TryParse(localops[i], out start) || (localops.Count > i + 1 && int.TryParse(localops[i], out start) && !int.TryParse(localops[i + 1], out length)))
                {
                    if (debugImportReturn)
                    {
                        Log.DebugFormat("Processing parameters for positional value {0}", start);
                    }

                    if (!string.IsNullOrEmpty(data))
                    {
                        // A start at or past the end gives an empty string; a null or empty value
                        // is left untouched.
                        if (start >= data.Length)
                        {
                            data = String.Empty;
                        }
                        else
                        {
                            data = data.Substring(start);
                        }
                    }

                    i++;
                }
                else if (localops.Count >= i + 2 && int.TryParse(localops[i], out start) && int.TryParse(localops[i + 1], out length))
                {
                    if (debugImportReturn)
                    {
                        Log.DebugFormat("Processing parameters for positional value {0},{1}", start, length);
                    }

                    if (!string.IsNullOrEmpty(data))
                    {
                        if (start >= data.Length)
                        {
                            data = String.Empty;
                        }
                        else
                        {
                            data = data.Substring(start, length > data.Length - start ? data.Length - start : length);
                        }
                    }

                    i += 2;
                }

                // Do other operations
                while (i < localops.Count)
                {
                    if (debugImportReturn)
                    {
                        Log.DebugFormat("Processing next parameter for special instructions: {0} ", localops[i]);
                    }

                    try
                    {
                        // For IF, IFEMPTY, ISEMPTY, NOTEMPTY, IS, ISNOT, OCCUR and COMPUTE the
                        // token count is part of the test. With too few arguments they fall
                        // through to the unknown-operation branch, which skips only that one
                        // token. TRIM itself strips leading and trailing white space and leaves
                        // null or empty values as they are.
                        if (localops[i].ToUpper() == "TRIM")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("TRIM: Trimming leading/trailing spaces");
                            }

                            if (!string.IsNullOrEmpty(data))
                            {
                                data = data.Trim();
                            }
                            i++;
                        }
                        else if (localops[i].ToUpper() == "COLL")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("COLL: Collapsing spaces");
                            }

                            // Delegates to the Collapse string extension; anything it throws goes
                            // to the catch at the end of the loop, which rethrows and ends the
                            // whole GetData call.
                            data = data.Collapse();
                            i++;
                        }

                        else if (localops[i].ToUpper() == "MDY")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("MDY: Reformatting mmddyyyy to yyyymmdd (or yyyymmdd to mmddyyyy)");
                            }
                            // Only a value for which IsNumeric holds is touched. An
                            // eight-character value has its two four-character halves swapped, so
                            // MMDDYYYY becomes YYYYMMDD and YYYYMMDD becomes MMDDYYYY. Six
                            // characters throw, which aborts GetData through the rethrowing catch,
                            // and other lengths pass through.
                            if (data != null && data.IsNumeric())
                            {
                                if (data.Trim().Length == 8)
                                    data = data.Substring(4, 4) + data.Substring(0, 4);
                                if (data.Length == 6)
                                {
                                    throw new NotImplementedException("Cannot convert 6 character date to YYYYMMDD: " + data);
                                }
                            }

                            i++;
                        }
                        else if (localops[i].ToUpper() == "DATE" || localops[i].ToUpper() == "DATEY")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("DATEY: Parsing date and reformatting to yyyymmdd");
                            }
                            // convert to date or empty string
                            if (string.IsNullOrEmpty(data) || data == "12:00:00 AM")
                            {
                                // DATE and DATEY share this branch; null, empty and the exact text
                                // 12:00:00 AM all become empty.
                                data = "";
                            }
                            else if (data.Length != 8 || !data.IsNumeric())
                            {
                                // An eight-digit value is left exactly as given, with no check of
                                // its order. Anything else is parsed with DateTime.TryParse under
                                // the current culture and written as yyyyMMdd, or emptied if
                                // parsing fails.
                                DateTime dData;

                                if (DateTime.TryParse(data, out dData))
                                {
                                    data = dData.ToString("yyyyMMdd");
                                }
                                else
                                {
                                    if (debugImportReturn)
                                    {
                                        Log.DebugFormat("DATEY cannot convert value'{0}' to a valid Date.  Setting to empty", data);
                                    }
                                    data = "";
                                }
                            }
                            i++;

                        }
                        else if (localops[i].ToUpper() == "DATED")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("DATED: Parsing date and reformatting to mmddyyyy");
                            }
                            if (string.IsNullOrEmpty(data) || data == "12:00:00 AM")
                            {
                                // Same rules as DATEY, but parsed dates are written as MMddyyyy;
                                // an eight-digit input is still passed through unchanged, so DATED
                                // does not reorder it.
                                data = "";
                            }
                            // convert to date
                            else if (data.Length != 8 || !data.IsNumeric())
                            {
                                DateTime dData;

                                if (DateTime.TryParse(data, out dData))
                                {
                                    data = dData.ToString("MMddyyyy");
                                }
                                else
                                {
                                    if (debugImportReturn)
                                    {
                                        Log.DebugFormat("DATED cannot convert value'{0}' to a valid Date.  Setting to empty", data);
                                    }
                                    data = "";
                                }
                            }
                            i++;

                        }
                        // Serial Number for Date
                        else if (localops[i].ToUpper().StartsWith("SERIALDATE"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("SERIALDATE: Reformatting serial date to yyyymmdd or other format specified");
                            }

                            // Unlike most operations, SERIALDATE sets data to null, not empty, for
                            // blank, non-integer, zero and negative input; zero is the only one of
                            // these that is not warned about.
                            if (string.IsNullOrWhiteSpace(data))
                            {
                                data = null;
                            }
                            else
                            {
                                int serial;
                                if (!int.TryParse(data, out serial))
                                {
                                    Log.WarnFormat("SerialNumber string {0} cannot be converted to a valid excel serial date integer.", data);
                                    data = null;
                                }
                                else if (serial <= 0)
                                {
                                    if (serial != 0) { Log.WarnFormat("SerialNumber string {0} cannot be converted to a valid excel serial date integer.", data); }
                                    data = null;
                                }
                                else if (localops[i].Length > 10)
                                {
                                    // Text after the ten-letter keyword picks the format and is
                                    // compared case-sensitively: MD gives MMdd and MMDDYYYY gives
                                    // MMddyyyy. Any other suffix only logs a warning and leaves
                                    // data as the serial number text.
                                    string format = localops[i].Substring(10);
                                    if (format == "MD")
                                        data = Util.ConvertExcelDate(serial).ToString("MMdd");
                                    else if (format == "MMDDYYYY")
                                        data = Util.ConvertExcelDate(serial).ToString("MMddyyyy");
                                    else
                                        Log.WarnFormat("Invalid SerialDate format '{0}' specified.", format);
                                }
                                else
                                {
                                    // With no suffix, the serial number is converted by
                                    // Util.ConvertExcelDate and written as yyyyMMdd.
                                    data = Util.ConvertExcelDate(serial).ToString("yyyyMMdd");
                                }
                            }

                            i++;
                        }

                        // MAP
                        else if (localops[i].ToUpper().StartsWith("MAP"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("MAP: Performing mapping operation.");
                            }

                            // Everything after the three letters names the map, so MAPSTATE looks
                            // in map STATE. MapLookup returns an empty string when the map or key
                            // is missing and looks up a null value under the key NULL.
                            string map = localops[i].Substring(3);
                            data = this.MapLookup(map, data);

                            i++;
                        }

                        else if (localops[i].ToUpper() == "IF" && localops.Count > i + 2)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("IF: Replacing value with specified value");
                            }

                            // IF takes a value to match and a replacement: IF,Y,1 turns exactly Y
                            // into 1 and leaves anything else unchanged. The comparison is ordinal
                            // and case-sensitive with no trimming, and a null value never matches.
                            if (data == localops[i + 1])
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '{0}' for IF as data is equal to {1}", localops[i + 2], localops[i + 1]);
                                }
                                data = localops[i + 2];
                            }
                            else if (debugImportReturn)
                            {
                                Log.DebugFormat("Leaving value '{0}' as-is - not equal to '{1}'", data, localops[i + 1]);
                            }

                            i += 3;
                        }
                        else if (localops[i].ToUpper() == "IFEMPTY" && localops.Count > i + 1)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("IFEMPTY: Setting value if empty");
                            }

                            // IFEMPTY fills in its argument only when the value is null, empty or
                            // all white space; otherwise the value is kept.
                            if (string.IsNullOrWhiteSpace(data) || data.Trim().Length == 0)
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '{0}' for IFEMPTY as data is empty", localops[i + 1]);
                                }
                                data = localops[i + 1];
                            }
                            else if (debugImportReturn)
                            {
                                Log.DebugFormat("Leaving value as-is - not empty", data);
                            }

                            i += 2;
                        }
                        else if (localops[i].ToUpper() == "ISEMPTY" && localops.Count > i + 1)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("ISEMPTY: Setting value if empty");
                            }

                            // ISEMPTY differs from IFEMPTY because a non-blank value is cleared:
                            // ISEMPTY,X turns a blank value into X and abc into an empty string.
                            if (string.IsNullOrWhiteSpace(data))
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '{0}' for ISEMPTY as data is empty", localops[i + 1]);
                                }
                                data = localops[i + 1];
                            }
                            else
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '' for ISEMPTY as data contains '{0}'", data);
                                }
                                data = "";
                            }

                            i += 2;
                        }
                        else if (localops[i].ToUpper() == "NOTEMPTY" && localops.Count > i + 1)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("NOTEMPTY: Setting value if not empty");
                            }

                            // NOTEMPTY is the mirror of ISEMPTY: NOTEMPTY,X turns abc into X and a
                            // blank value into an empty string.
                            if (!string.IsNullOrWhiteSpace(data))
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '{0}' for NOTEMPTY as data contains '{1}'", localops[i + 1], data);
                                }
                                data = localops[i + 1];
                            }
                            else
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '' for NOTEMPTY as data is empty", localops[i + 1]);
                                }
                                data = "";
                            }

                            i += 2;
                        }

                        // STRIP
                        else if (localops[i].ToUpper().StartsWith("STRIP"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("STRIP: removing unwanted chars");
                            }

                            // Each character after the word STRIP is removed wherever it occurs,
                            // so STRIP-/ turns 12-34/5 into 12345. A comma cannot be listed
                            // because the spec was already split on commas.
                            string stripChars = localops[i].Substring(5);

                            for (int j = 0; j < stripChars.Length; j++)
                            {
                                char c = stripChars[j];

                                if (!string.IsNullOrEmpty(data))
                                {
                                    data = data.Replace(c.ToString(), string.Empty);
                                }
                            }

                            i++;
                        }

                        // MORPHACTID
                        else if (localops[i].ToUpper().StartsWith("MORPHACTID"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("MORPHACTID: munge ATX activity ID to suit sorting purposes");
                            }

                            // Values containing one of the three listed codes get __01 appended
                            // unless they already contain a double underscore, so 1040_C1 becomes
                            // 1040_C1__01 while 1040_C1__02 is kept.
                            if (data != null && (data.Contains("1040_C1") || data.Contains("1040_F1") || data.Contains("4835")))
                            {
                                if (!data.Contains("__"))
                                    data += "__01";
                            }

                            i++;
                        }

                        // ALLOW Disallow all special chars
                        else if (localops[i].ToUpper().StartsWith("ALLOW"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("ALLOW: removing all chars that are not allowed");
                            }

                            if (!string.IsNullOrEmpty(data))
                            {
                                string allowed = null;
                                // Text after ALLOW lists what may stay. The word COMMA, matched in
                                // any case and only once, allows commas. A allows ASCII letters, N
                                // allows digits and the hyphen, b allows a space, and any other
                                // character allows itself. Codes are case-sensitive, so a
                                // lower-case a allows only that letter.
                                string allowCodes = localops[i].Substring(5);

                                int commapos = allowCodes.IndexOf("COMMA", StringComparison.OrdinalIgnoreCase);
                                if (commapos != -1)
                                {
                                    allowed = ",";
                                    allowCodes = allowCodes.Left(commapos) + allowCodes.Substring(commapos + 5);
                                }

                                for (int j = 0; j < allowCodes.Length; j++)
                                {
                                    char letter = allowCodes[j];
                                    if (letter == 'A') 
                                        allowed += "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
                                    else if (letter == 'N') 
                                        allowed += "0123456789-";
                                    else if (letter == 'b') 
                                        allowed += " ";
                                    else
                                        allowed += letter.ToString();
                                }

                                // With no codes at all, allowed stays null and the value is left
                                // unchanged; otherwise characters outside the set are dropped, so
                                // ALLOWNb turns A1 -2.x into 1 -2.
                                if (allowed != null)
                                {
                                    StringBuilder sb = new StringBuilder(data.Length);
                                    for (int j = 0; j < data.Length; j++)
                                    {
                                        char c = data[j];
                                        if (allowed.Contains(c))
                                        {
                                            sb.Append(c);
                                        }
                                    }

                                    data = sb.ToString();
                                }
                            }

                            i++;
                        }
                        // Hack could not think how to implement this elegantly (mainly becasue of 'extract chars at pos)
                        else if (localops[i].ToUpper() == "IS" && localops.Count > i + 2)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("IS: Setting field if value equals value specified");
                            }

                            // IS compares the trimmed value with its first argument and yields the
                            // second on a match, or an empty string otherwise, so IS,Y,X turns a
                            // padded Y into X and N into an empty string.
                            if (data != null && data.Trim() == localops[i + 1])
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '{1}' for IS as data is '{0}'", localops[i + 1], localops[i + 2]);
                                }
                                data = localops[i + 2];
                            }
                            else
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '' for IS as data is NOT '{0}'", localops[i + 1]);
                                }
                                data = "";
                            }

                            i += 3;
                        }
                        else if (localops[i].ToUpper() == "ISNOT" && localops.Count > i + 2)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("IS: Setting field if value equals value specified");
                            }

                            // ISNOT is the reverse of IS, and a null value counts as not matching,
                            // so it receives the replacement.
                            if (data == null || data.Trim() != localops[i + 1])
                            {
                                if (debugImportReturn) Log.DebugFormat("Setting '{1}' for ISNOT as data is not '{0}'", localops[i + 1], localops[i + 2]);
                                data = localops[i + 2];
                            }
                            else
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("Setting '' for ISNOT as data is '{0}'", localops[i + 1]);
                                }
                                data = "";
                            }

                            i += 3;
                        }
                        else if (localops[i].ToUpper() == "INT")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("INT - extracting int value");
                            }

                            // INT keeps integer text as parsed, so 007 becomes 7. Other numbers
                            // are parsed as decimal, which allows grouping separators under the
                            // current culture, and formatted with ##0, which rounds rather than
                            // truncates, so 12.7 gives 13. Unparseable text, including null,
                            // becomes empty.
                            int val = 0;

                            // chop off the decimal portion of the number.
                            if (!int.TryParse(data, out val))
                            {
                                decimal dVal = 0;
                                if (!decimal.TryParse(data, out dVal))
                                {
                                    if (debugImportReturn)
                                    {
                                        Log.DebugFormat("INT: Could not parse data value '{0}' as integer or decimal", data);
                                    }

                                    data = "";
                                }
                                else
                                {
                                    data = dVal.ToString("##0");
                                }
                            }
                            else
                            {
                                data = val.ToString();
                            }

                            i++;
                        }
                        else if (localops[i].ToUpper() == "INV")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("INV - extracting int value");
                            }

                            // INV negates the value using the same parsing and rounding as INT, so
                            // 5 gives -5 and 2.6 gives -3; when the decimal parse fails, the value
                            // is emptied.
                            int val = 0;
                            decimal dVal;

                            // integer and decimal amounts are inversed in sign and written.
                            if (!int.TryParse(data, out val))
                            {
                                dVal = 0;

                                if (!decimal.TryParse(data, out dVal))
                                {
                                    Log.DebugFormat("INV: Could not parse data value '{0}' as decimal", data);
                                    data = "";
                                }
                                else
                                {
                                    dVal = dVal * -1;
                                    data = dVal.ToString("##0");
                                }
                            }
                            else
                            {
                                val = val * -1;
                                data = val.ToString();
                            }
                            i++;
                        }
                        else if (localops[i].ToUpper() == "ZEROPLUS")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("ZEROPLUS - extracting int value");
                            }

                            // ZEROPLUS turns negative amounts into 0 and reformats the rest like
                            // INT, so -4 gives 0 and 3.4 gives 3.
                            int val = 0;
                            decimal dVal;

                            // negative integer and decimal amounts are written as zero.
                            if (!int.TryParse(data, out val))
                            {
                                dVal = 0;

                                if (!decimal.TryParse(data, out dVal))
                                {
                                    Log.DebugFormat("ZEROPLUS: Could not parse data value '{0}' as decimal", data);
                                    data = "";
                                }
                                else
                                {
                                    if (dVal < 0)
                                    {
                                        dVal = 0;
                                    }
                                    data = dVal.ToString("##0");
                                }
                            }
                            else
                            {
                                if (val < 0)
                                {
                                    val = 0;
                                }
                                data = val.ToString();
                            }
                            i++;
                        }
                        else if (localops[i].ToUpper() == "NULLZERO")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("NULLZERO - if the value is zero, null it, otherwise leave the value unchanged.");
                            }

                            decimal dVal;
                            // NULLZERO clears only values that parse as a decimal equal to zero,
                            // such as 0 or 0.00; any other value, including unparseable text, is
                            // kept unchanged.
                            if (data.NotEmptyOrWhitespace() && decimal.TryParse(data, out dVal) && dVal == 0)
                            {
                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("NULLZERO Data is zero (\"{0}\", setting data to \"\"", data);
                                }
                                data = "";
                            }
                            i++;
                        }
                        else if (localops[i].ToUpper() == "ADD")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("ADD - adding value");
                            }

                            // The token after ADD is passed with the value to Util.Add, and both
                            // tokens are consumed; without an argument the value is emptied and
                            // only ADD is skipped.
                            if (localops.Count <= i + 1)
                            {
                                Log.ErrorFormat("ADD fieldspec is missing the value to add: {0} Field: {1}.", formNode, field);
                                data = string.Empty;
                                i++;
                            }
                            else
                            {
                                data = Util.Add(data, localops[i + 1]);
                                i += 2;
                            }
                        }
                        else if (localops[i].ToUpper() == "SUB")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("SUB - subtracting value");
                            }

                            // Same token handling as ADD, but the argument goes to Util.Subtract.
                            if (localops.Count <= i + 1)
                            {
                                Log.ErrorFormat("SUB fieldspec is missing the value to subtract: {0} Field: {1}.", formNode, field);
                                data = string.Empty;
                                i++;
                            }
                            else
                            {
                                data = Util.Subtract(data, localops[i + 1]);
                                i += 2;
                            }
                        }
                        else if (localops[i].ToUpper() == "SUBSTR")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("SUBSTR - substring");
                            }

                            // SUBSTR needs a start and a length after it; with fewer tokens the
                            // value is emptied and only the keyword is consumed, so any remaining
                            // tokens are then read as operations.
                            if (localops.Count <= i + 2)
                            {
                                Log.ErrorFormat("SUBSTR fieldspec is missing the start and length values: {0} Field: {1}.", formNode, field);
                                data = string.Empty;
                                i++;
                            }
                            else
                            {
                                int intStart;
                                // Both numbers are consumed even when one fails to parse; a parse
                                // failure empties the value.
                                if (!int.TryParse(localops[i + 1], out intStart))
                                {
                                    Log.ErrorFormat("SUBSTR start value '{0}' cannot be parsed to a decimal on FormNode: {1} Field: {2}.", localops[i + 1], formNode, field);
                                    data = string.Empty;
                                }
                                else
                                {
                                    int intLength;
                                    if (!int.TryParse(localops[i + 2], out intLength))
                                    {
                                        Log.ErrorFormat("SUBSTR length value '{0}' cannot be parsed to a decimal on FormNode: {1} Field: {2}.", localops[i + 2], formNode, field);
                                        data = string.Empty;
                                    }
                                    else if (string.IsNullOrEmpty(data) || data.Length < intStart)
                                    {
                                        // The result is clipped to the value: on ABCDEF,
                                        // SUBSTR,2,3 gives CDE, SUBSTR,4,5 gives EF, and a start
                                        // past the end gives an empty string.
                                        data = "";
                                    }
                                    else if (data.Length < (intStart + intLength))
                                    {
                                        data = data.Substring(intStart);
                                    }
                                    else
                                    {
                                        data = data.Substring(intStart, intLength);
                                    }
                                }
                                i += 3;
                            }
                        }
                        else if (localops[i].ToUpper() == "REPLACE" || localops[i].ToUpper() == "REP")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("REPLACE - replace");
                            }

                            // REPLACE and REP take the text to find and its replacement. Unlike
                            // the other argument checks, missing arguments leave the value
                            // unchanged and consume only the keyword.
                            if (localops.Count <= i + 2)
                            {
                                Log.ErrorFormat("REPLACE fieldspec is missing the start and length values: {0} Field: {1}.", formNode, field);
                                i++;
                            }
                            else
                            {
                                string oldvalue = localops[i + 1];
                                string newvalue = localops[i + 2];

                                if (debugImportReturn)
                                {
                                    Log.DebugFormat("REPLACE - Replace('{0}', '{1}')", oldvalue, newvalue);
                                }
                                // A null value stays null. An empty search text makes
                                // string.Replace throw, which the rethrowing catch turns into a
                                // failed GetData call.
                                data = data?.Replace(oldvalue, newvalue);
                                i += 3;
                            }
                        }
                        else if (localops[i].ToUpper() == "LEFT")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("LEFT - substring");
                            }

                            if (localops.Count <= i + 1)
                            {
                                Log.ErrorFormat("LEFT fieldspec is missing the value to subtract: {0} Field: {1}.", formNode, field);
                                data = string.Empty;
                                i++;
                            }
                            else
                            {
                                // LEFT keeps the first N characters, so LEFT,3 turns ABCDEF into
                                // ABC; shorter values pass through, a null becomes empty, and a
                                // non-numeric width empties the value.
                                if (!int.TryParse(localops[i + 1], out length))
                                {
                                    Log.ErrorFormat("LEFT length value '{0}' cannot be parsed to a decimal on FormNode: {1} Field: {2}.", localops[i + 1], formNode, field);
                                    data = string.Empty;
                                }
                                else if (string.IsNullOrEmpty(data))
                                    data = "";
                                else if (data.Length > length)
                                {
                                    data = data.Left(length);
                                }

                                i += 2;
                            }
                        }
                        else if (localops[i].ToUpper() == "MULT")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("MULT - multiplying value");
                            }

                            // MULT expects two tokens, which its error message names as the
                            // multiplier and the decimal places, and passes them with the value to
                            // Util.Multiply.
                            if (localops.Count <= i + 2)
                            {
                                Log.ErrorFormat("MULT fieldspec is missing the multiplier and/or decimal places values on FormNode: {0} Field: {1}.", formNode, field);
                                data = string.Empty;
                                i++;
                            }
                            else
                            {
                                data = Util.Multiply(data, localops[i + 1], localops[i + 2]);
                                i += 3;
                            }
                        }
                        else if (localops[i].ToUpper() == "DIV")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("DIV - dividing value");
                            }

                            // Same token handling as MULT, with the arguments passed to
                            // Util.Divide.
                            if (localops.Count <= i + 2)
                            {
                                Log.ErrorFormat("DIV fieldspec is missing the multiplier and/or decimal places values on FormNode: {0} Field: {1}.", formNode, field);
                                data = string.Empty;
                                i++;
                            }
                            else
                            {
                                data = Util.Divide(data, localops[i + 1], localops[i + 2]);
                                i += 3;
                            }
                        }
                        else if (localops[i].ToUpper().StartsWith("ZEROPAD"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("ZEROPAD - extracting int value and outputting with zero padding");
                            }

                            int val;
                            // The width comes from the digits after ZEROPAD: ZEROPAD5 makes the
                            // pattern 00000, so 42 becomes 00042. Without a valid width, the
                            // current value's length is used, or 0 when the value is null.
                            if (!int.TryParse(localops[i].Substring(7), out length))
                            {
                                length = data?.Length ?? 0;
                            }

                            string pad = "".PadRight(length, '0');

                            // chop off the decimal portion of the number.
                            if (!int.TryParse(data, out val))
                            {
                                // Only whole integers are padded; text such as 12.5 or abc is
                                // replaced by the zero pattern itself, so ZEROPAD5 on abc gives
                                // 00000.
                                Log.DebugFormat("ZEROPAD: Could not parse data value '{0}' as decimal", data);
                                data = pad;
                            }
                            else
                            {
                                // The zero pattern is a custom numeric format, so a negative value
                                // keeps its sign in front (-42 gives -00042), and an empty pattern
                                // falls back to plain formatting.
                                data = val.ToString(pad);
                            }

                            i++;
                        }
                        else if (localops[i].ToUpper().StartsWith("MILE"))
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("MILE* - adjust number of miles to dollars using constant factor");
                            }

                            int val;

                            // chop off the decimal portion of the number.
                            if (!int.TryParse(data, out val))
                            {
                                Log.DebugFormat("MILE: Could not parse data value '{0}' as decimal", data);
                                // Non-integer mileage gives the text 0, not the empty string that
                                // most other numeric operations produce.
                                data = "0";
                            }
                            else
                            {
                                // The fifth character of the original token chooses the rate: B
                                // for Util.MILE_RATE_BUSINESS and M for Util.MILE_RATE_MED_MOVE.
                                // It is case-sensitive, so mileb reaches this branch but is warned
                                // about and yields 0. The cast truncates the product to an
                                // integer.
                                if (localops[i].Length > 4 && localops[i][4] == 'B')
                                {
                                    val = (int)(val * Util.MILE_RATE_BUSINESS);
                                }
                                else if (localops[i].Length > 4 && localops[i][4] == 'M')
                                {
                                    val = (int)(val * Util.MILE_RATE_MED_MOVE);
                                }
                                else
                                {
                                    Log.WarnFormat("Invalid mileage requested ({0}) - should be MILEB for business or MILEM for Medical/Moving.  " +
                                                    "Processing zero value for {1} mile(s).", localops[i], val);
                                    val = 0;
                                }

                                data = val.ToString();
                            }

                            i++;
                        }
                        else if (localops[i].ToUpper().StartsWith("OCCUR") && localops.Count > i + 1)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("OCCUR: Extract the occurrence from the node's occurrence value");
                            }

                            // The argument is first tried as an attribute name on the current
                            // element and only then as a literal number. For OCCUR,@SEQ, @SEQ was
                            // already replaced by its value, which is then parsed as the number.
                            // An attribute that exists but holds no integer sets nothing and logs
                            // nothing. The data value itself is not changed.
                            string attr = localops[i + 1];
                            int intOccur;

                            if (xmlElement.HasAttribute(attr))
                            {
                                if (int.TryParse(xmlElement.GetAttribute(attr), out intOccur))
                                {
                                    occurrence = intOccur;
                                }
                            }
                            else if (int.TryParse(attr, out intOccur))
                            {
                                occurrence = intOccur;
                            }
                            else
                            {
                                Log.WarnFormat("Attribute {0} does not exist on form node {1} for formula {2}", attr, formNode, field);
                            }

                            i += 2;
                        }

                        // COMPUTE
                        else if (localops[i].ToUpper().StartsWith("COMPUTE") && localops.Count > i + 1)
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("COMPUTE: computing a value via coded function");
                            }
                            // Every token after the function name becomes a parameter: with tokens
                            // AMT, COMPUTE, F, a, b and i at 1, pcount is 5 - 1 - 2 = 2 and parms
                            // holds a and b.
                            int pcount = localops.Count - i - 2;

                            string func = localops[i + 1];
                            string[] parms = new string[pcount];
                            localops.CopyTo(i + 2, parms, 0, pcount);

                            for (int j = 0; j < parms.Length; j++)
                            {
                                if (parms[j] == null) { parms[j] = ""; }
                                // A $$ parameter stands for the value computed so far, and null
                                // parameters become empty strings before trailing spaces are
                                // trimmed.
                                if (parms[j] == "$$") { parms[j] = data ?? ""; }

                                // if the string has any trailing spaces, trim these out.
                                parms[j] = parms[j].TrimEnd();
                            }

                            try
                            {
                                // A name starting with $ goes to the shared Util.Compute; any
                                // other name goes to the importer's own Compute. A null Importer
                                // then raises an exception that the catch below turns into an
                                // empty value.
                                if (func.StartsWith("$"))
                                {
                                    if (debugImportReturn)
                                    {
                                        Log.DebugFormat("Calling global compute function {0}", func);
                                    }
                                    data = Util.Compute(xmlElement, func, parms);
                                }
                                else
                                {
                                    if (debugImportReturn)
                                    {
                                        Log.DebugFormat("Calling {1} compute function {0}", func, this.Importer.GetType().Name);
                                    }
                                    data = this.Importer.Compute(xmlElement, func, parms);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures inside a compute function only log a warning and empty
                                // the value; they do not abort GetData.
                                Log.WarnFormat("{0} thrown calling compute function {2}: {1}", ex.GetType().Name, ex.Message, func);
                                data = "";
                            }

                            // COMPUTE consumed all remaining tokens as parameters, so the loop
                            // ends here.
                            break;
                        }

                        // COUNTRY
                        else if (localops[i].ToUpper() == "COUNTRY")
                        {
                            if (debugImportReturn)
                            {
                                Log.Debug("COUNTRY - looking up the foreign country code");
                            }

                            // Converts the value through Util.ForeignCountryCode.
                            data = Util.ForeignCountryCode(data);
                            i++;
                        }

                        else
                        {
                            // Unknown keywords are logged with the form node and field and skipped
                            // one token at a time, so any arguments meant for them are then read
                            // as keywords too.
                            Log.ErrorFormat("Error:  Form node {0}, field {1}:  Map error, unknown operation '{2}' in field ops: {3}", formNode, field, localops[i], fieldOps);
                            i++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike COMPUTE failures, an exception from any other operation is logged
                        // with the operation and value, breaks into an attached debugger, and is
                        // rethrown, so the whole GetData call fails and returns no items.
                        Log.ErrorFormat("ImportReturn.GetData(): {0} thrown processing operation '{1}' on data '{2}'", ex.GetType().Name, localops[i], data);
                        if (Debugger.IsAttached) { Debugger.Break(); }
                        throw ex;
                    }
                }

                // Replace any variables in our result string.
                data = this.ReplaceVars(data);

                // Add our field instance data to our return collection.
                if (debugImportReturn)
                {
                    Log.DebugFormat("Adding instance data '{0}' {1}", data, occurrence.HasValue ? (" occurrence " + occurrence.ToString()) : "");
                }
                // Exactly one item is added per selected element, even when the value is null or
                // empty, so callers can pair results with nodes by position.
                retval.Add(new DataItem(data, occurrence));
            }

            nodes = null;

            if (debugImportReturn)
            {
                Log.DebugFormat("GetData node '{0} field '{1}': returning {2} values", formNode ?? "<NULL>", field ?? "<NULL>", retval.Count);
            }

            return retval;
        }
 
        /// <summary>
        /// Performs a string map lookup.  If the map or value cannot be fond a blank string is returned and a warning is logged.
        /// Otherwise the mapped value is returned.
        /// </summary>
        /// <param name="map"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public string MapLookup(string map, string val)
        {
            // Returns the named map's entry for val, or an empty string in every miss case. A
            // missing map set or map is logged as a warning, while a missing key is logged only at
            // debug level.
            string retval = "";
            if (debugImportReturnMap)
            {
                Log.DebugFormat("MapLookup: Performing data mapping for Map '{0}' Key '{1}'.", map, val);
            }

            // With no maps at all, every lookup returns an empty string and logs a warning, so a
            // MAP operation on a return built without maps always empties the value.
            if (this.Maps != null)
            {
                if (this.Maps.Keys.Contains(map))
                {
                    Dictionary<string, string> mapset = this.Maps[map];

                    // Null cannot be a dictionary key, so a map supplies an entry under NULL to
                    // map absent values; for example, a map with NULL mapped to N turns a missing
                    // field into N.
                    string key = val ?? "NULL";

                    if (mapset.ContainsKey(key))
                    {
                        retval = mapset[key];
                    }
                    else
                    {
                        Log.DebugFormat("Map {0} does not contain the specified value: '{1}'", map, key);
                    }
                }
                else
                {
                    // The map name comes from the text after MAP in the spec; an unknown name
                    // gives an empty string with a warning.
                    Log.WarnFormat("Mapping specified, but map '{0}' does not exist on this return", map);
                }
            }
            else
            {
                this.Log.Warn("Mapping specified but there are no maps associated with this return.");
            }

            if (debugImportReturnMap)
            {
                Log.DebugFormat("MapLookup: Map '{0}' Key '{1}' returning '{2}'.", map, val, retval);
            }
            return retval;
        }

        /// <summary>
        /// Replaces all variable references in the passed string with their variable values from the storage context.
        /// </summary>
        /// <param name="literal"></param>
        /// <returns></returns>
        public string ReplaceVars(string literal)
        {
            // Substitutes each VAR map name found in the text with its value, taking the names in
            // the dictionary's enumeration order. A value inserted for one name can be matched by
            // a later name, and when one name contains another, the result depends on that order.
            // With VAR mapping $YR to X, FY$YR becomes FYX. Null text, a null map set or no VAR
            // map returns the input as is.
            if (this.Maps != null && this.Maps.ContainsKey("VAR") && literal != null)
            {
                foreach (string varName in this.Maps["VAR"].Keys)
                {
                    string varValue = this.Maps["VAR"][varName];

                    if (literal.Contains(varName))
                    {
                        if (debugImportReturn)
                        {
                            Log.DebugFormat("ReplaceVars:  Replacing '{0}' with '{1}'", varName, varValue);
                        }
                        // Replace swaps every occurrence of the name, not just the first.
                        literal = literal.Replace(varName, varValue);
                    }
                }
            }

            return literal;
        }
        #endregion

        #region XML Attribute methods

        /// <summary>
        /// Returns an element attribute by form node, occurrence and attribute name.  If the attribute does not
        /// exist then null is returned.
        /// </summary>
        /// <param name="formNode"></param>
        /// <param name="occurrence"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public string GetAttribute(string formNode, int occurrence, string attribute)
        {
            // Shorthand for the four-argument overload with a null default, so a missing node,
            // non-element match or missing attribute returns null.
            return this.GetAttribute(formNode, occurrence, attribute, null);
        }

        /// <summary>
        /// Returns an element attribute by form node, occurrence and attribute name.  If the attribute does not
        /// exist then the passed default value is returned.
        /// </summary>
        /// <param name="formNode"></param>
        /// <param name="occurrence"></param>
        /// <param name="attribute"></param>
        /// <param name="defaultvalue"></param>
        /// <returns></returns>
        public string GetAttribute(string formNode, int occurrence, string attribute, string defaultvalue)
        {
            if (debugImportReturn)
            {
                Log.DebugFormat("GetAttribute called for formnode '{0}', occurrence '{1}', attribute '{2}', default value '{3}'", formNode ?? "<NULL>", occurrence, attribute ?? "<NULL>", defaultvalue ?? "<NULL>");
            }

            // Occurrence is one-based: 1 picks the first match of formNode, and 2 picks nodes[1].
            if (occurrence < 1)
            {
                throw new ArgumentOutOfRangeException("occurrence", "Occurrence must be greater than 1");
            }

            if (formNode == null)
            {
                throw new ArgumentNullException("formNode", "FormNode cannot be null");
            }

            if (attribute == null)
            {
                throw new ArgumentNullException("attribute", "Attribute name cannot be null");
            }

            XmlNodeList nodes;

            try
            {
                // formNode is evaluated against the whole document, not relative to any element,
                // with no namespace prefixes registered.
                nodes = this.Data.SelectNodes(formNode, new XmlNamespaceManager(this.Data.NameTable));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.GetType().Name + " thrown selecting nodes in SetAttribute: " + ex.Message, ex);
            }

            // Too few matches returns the default with a warning rather than throwing.
            if (nodes.Count < occurrence)
            {
                this.Log.WarnFormat("SetAttribute:  Cannot find occurence {0} of form node '{1}'.  There are {2} nodes selected.", occurrence, formNode, nodes.Count);
                nodes = null;
                return defaultvalue;
            }

            // A match that is not an element, such as an attribute selected by the path, yields
            // the default.
            if (nodes[occurrence - 1] is XmlElement)
            {
                XmlElement xmlelem = (XmlElement)nodes[occurrence - 1];
                nodes = null;
                // The element overload strips a leading @ and tells a missing attribute from an
                // empty one.
                return GetAttribute(xmlelem, attribute, defaultvalue);
            }

            nodes = null;
            return defaultvalue;
        }

        /// <summary>
        /// Returns an element attribute by element and attribute name.  If the attribute does not
        /// exist then null is returned.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public string GetAttribute(XmlElement element, string attribute)
        {
            // A null default lets callers such as the @ token handling in GetData tell a missing
            // attribute from an empty one.
            return this.GetAttribute(element, attribute, null);
        }

        /// <summary>
        /// Returns an element attribute by element and attribute name.  If the attribute does not
        /// exist then the passed default value is returned.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="attribute"></param>
        /// <param name="defaultvalue"></param>
        /// <returns></returns>
        public string GetAttribute(XmlElement element, string attribute, string defaultvalue)
        {
            if (debugImportReturn)
            {
                Log.DebugFormat("GetAttribute called with element {0} for attribute '{1}', default value '{2}'.", element.Name, attribute ?? "<NULL>", defaultvalue ?? "<NULL>");
            }

            // A leading @ is accepted and stripped, so @TAXTYPE and TAXTYPE name the same
            // attribute.
            if (attribute.StartsWith("@"))
            {
                attribute = attribute.Substring(1);
            }

            // HasAttribute separates a missing attribute, which gets the default, from one that is
            // present but empty, which returns an empty string.
            if (element.HasAttribute(attribute))
            {
                return element.GetAttribute(attribute);
            }
            else
            {
                if (debugImportReturn)
                {
                    Log.DebugFormat("Attribute {0} does not exist - returning default value", attribute);
                }
                return defaultvalue;
            }
        }

        public string GetTaxType()
        {
            // Reads TAXTYPE from the first /TAXRETURN element; the result is null when the root is
            // named differently or the attribute is absent.
            return GetAttribute("/TAXRETURN", 1, "TAXTYPE");
        }
        /// <summary>
        /// Sets an element attribute by form node, occurrence, and attribute name.
        /// </summary>
        /// <param name="formNode"></param>
        /// <param name="occurrence"></param>
        /// <param name="attribute"></param>
        /// <param name="value"></param>
        public void SetAttribute(string formNode, int occurrence, string attribute, string value)
        {
            if (debugImportReturn)
            {
                Log.DebugFormat("SetAttribute called for formnode '{0}', occurrence '{1}', attribute '{2}', value '{3}'", formNode ?? "<NULL>", occurrence, attribute ?? "<NULL>", value ?? "<NULL>");
            }

            // Follows the same one-based occurrence rule as GetAttribute: an occurrence below 1
            // throws, while an occurrence beyond the matches only warns and leaves the document
            // unchanged.
            if (occurrence < 1)
            {
                throw new ArgumentOutOfRangeException("occurrence", "Occurrence must be greater than 1");
            }

            if (formNode == null)
            {
                throw new ArgumentNullException("formNode", "FormNode cannot be null");
            }

            if (attribute == null)
            {
                throw new ArgumentNullException("attribute", "Attribute name cannot be null");
            }

            if (value == null)
            {
                // A null value is stored as an empty string, so the attribute is still created.
                this.Log.WarnFormat("SetAttribute: Attribute value is null for form {0}, occurrnce {1}, attribute {2}.  Setting to empty string.", formNode, occurrence, attribute);
                value = "";
            }

            XmlNodeList nodes;

            try
            {
                // Changes land in this instance's Data document, so later GetData and GetAttribute
                // calls see them.
                nodes = this.Data.SelectNodes(formNode, new XmlNamespaceManager(this.Data.NameTable));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.GetType().Name + " thrown selecting nodes in SetAttribute: " + ex.Message, ex);
            }

            if (nodes.Count < occurrence)
            {
                Log.WarnFormat("SetAttribute:  Cannot find occurence {0} of form node '{1}'.  There are {2} nodes selected.", occurrence, formNode, nodes.Count);
                nodes = null;
                return;
            }

            if (nodes[occurrence - 1] is XmlElement)
            {
                XmlElement xmlelem = (XmlElement)nodes[occurrence - 1];
                // Delegates to the element overload, which strips a leading @ and skips writing a
                // value that is already there.
                this.SetAttribute(xmlelem, attribute, value);
            }
            else
            {
                // Matches that are not elements are skipped with a warning.
                Log.WarnFormat("XmlNode specified by path {0} (occurrence {1}) is not an element.", formNode, occurrence);
            }

            nodes = null;
                
        }

        /// <summary>
        /// Sets an element attribute by form node, occurrence, and attribute name.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attribute"></param>
        /// <param name="value"></param>
        public void SetAttribute(XmlElement node, string attribute, string value)
        {
            if (debugImportReturn)
            {
                Log.DebugFormat("SetAttribute called with element for attribute '{0}', value '{1}'", attribute ?? "<NULL>", value ?? "<NULL>");
            }

            if (node == null)
            {
                // Unlike the element getter, this overload checks for a null element up front and
                // throws.
                throw new ArgumentNullException("node", "Node cannot be null");
            }

            if (attribute == null)
            {
                throw new ArgumentNullException("attribute", "Attribute name cannot be null");
            }
            
            if (value == null)
            {
                this.Log.WarnFormat("SetAttribute: Attribute value is null for attribute {0}.  Setting to empty string.", attribute);
                value = "";
            }

            // A leading @ is stripped here too, matching how GetAttribute reads names.
            if (attribute.StartsWith("@"))
            {
                attribute = attribute.Substring(1);
            }

            // Deduce whether we have to replace the attribute due to a different value or just bypass setting the attribute.
            if (node.HasAttribute(attribute))
            {
                // Bypass copying same value from existing xml representations (say CURRNET) to the value we are about to set (say for NEWTIN)
                if (node.GetAttribute(attribute) == value)
                {
                    // An unchanged value returns before the write, so the element is not touched
                    // and the final debug line is not written.
                    return;
                }
                // However when the attribute has been set with a different value, then we need to replace this attribute value with a new one
                else
                {
                    if (debugImportReturn)
                    {
                        Log.DebugFormat("Node attribute already contains the value {1} for attribute {0}.  Replacing with {2}.", attribute, node.GetAttribute(attribute), value);
                    }
                }
            }

            // XmlElement.SetAttribute creates the attribute when it is missing and overwrites it
            // otherwise.
            node.SetAttribute(attribute, value);

            if (debugImportReturn) 
            { 
                Log.Debug("...Attribute set."); 
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Orders returns by their normalized TIN string. Every TIN is nine digits after
        /// initialization, so string order matches numeric order, and all TINs replaced by
        /// 999999999 sort last and compare equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Any argument that is not an ImportReturn, null included, throws
            // NotImplementedException instead of returning a sign.
            if (!(obj is ImportReturn)) { throw new NotImplementedException(); }
            return this.Tin.CompareTo(((ImportReturn)obj).Tin);
        }
    }
}
