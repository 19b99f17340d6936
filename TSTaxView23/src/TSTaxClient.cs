/*
 * Holds one tax return's names, ID, database folder and system type, and ToXML turns that return's
 * parsed text into a TAXRETURN XML string. ToXML first sets root attributes by system type. It
 * then fills _View once, by calling the individual or business parser on DBPath joined to ID.
 * Finally it walks the text line by line: a dotted heading opens a TAXFORM element and a tab-led
 * line adds a FIELD to the latest one. DBPath, ID and, for individuals, ReturnID must be set
 * before the first ToXML call, because a filled _View is never rebuilt when they change.
 */
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace TSTaxView23
{
    /// <summary>
    /// Serialization carries every private field, the cached _View included, so a copy made after
    /// ToXML keeps the parsed text.
    /// </summary>
    [Serializable]
    public class TSTaxClient
    {
        #region Public Variables
        /// <summary>
        /// _TPFirstName, _SPFirstName and _LastName are written to the root only for Individual,
        /// and _BusinessName only for the four business types.
        /// </summary>
        private string _TPFirstName;
        private string _SPFirstName;
        private string _BusinessName;
        private string _LastName;
        /// <summary>
        /// ToXML calls _ID.ToString() whenever it must parse, so _ID has to be non-null until _View
        /// is filled.
        /// </summary>
        private string _ID;
        /// <summary>
        /// A non-empty value here stops ToXML from parsing at all, so setting View through the
        /// internal property preloads or replaces the return text.
        /// </summary>
        private string _View;
        /// <summary>
        /// Joined as DBPath + "\\" + ID, so "C:\data" with ID "123" gives "C:\data\123"; a trailing
        /// backslash on DBPath would double the separator.
        /// </summary>
        private string _DBPath;
        /// <summary>
        /// Chooses both the root attributes and which parser fills _View; the constructor starts it
        /// at Individual.
        /// </summary>
        private modConstants.SysType _SysType;
        /// <summary>
        /// Passed only to the individual parser; business returns ignore it.
        /// </summary>
        private string _ReturnID;

        public string BusinessName
        {
            get
            {
                return _BusinessName;
            }

            set
            {
                _BusinessName = value;
            }
        }

        public modConstants.SysType WhichSystem
        {
            get
            {
                return _SysType;
            }

            set
            {
                _SysType = value;
            }
        }

        internal string DBPath
        {
            get
            {
                return _DBPath;
            }

            set
            {
                _DBPath = value;
            }
        }

        internal string View
        {
            get
            {
                return _View;
            }

            set
            {
                _View = value;
            }
        }

        public string TPFirstName
        {
            get
            {
                return _TPFirstName;
            }

            set
            {
                _TPFirstName = value;
            }
        }

        public string SPFirstName
        {
            get
            {
                return _SPFirstName;
            }

            set
            {
                _SPFirstName = value;
            }
        }

        public string ReturnID
        {
            get
            {
                return _ReturnID;
            }

            set
            {
                _ReturnID = value;
            }
        }

        public string LastName
        {
            get
            {
                return _LastName;
            }

            set
            {
                _LastName = value;
            }
        }

        public string ID
        {
            get
            {
                return _ID;
            }

            set
            {
                _ID = value;
            }
        }

        #endregion

        /// <summary>
        /// Convert this class to an XML string
        /// </summary>
        /// <returns>XML string of this class</returns>
        public string ToXML()
        {
            string sXML;
            string[] strLines;
            XmlDocument doc = new XmlDocument();
            XmlElement taxform = null;
            // Number passed to the business parser: Fiduciary 1041 is 2 through SCorporation 1120S
            // is 5.
            int nType=0;
            // Create Root XMLElement
            XmlElement root = doc.CreateElement("TAXRETURN");
            // A system type outside these five cases leaves nType at 0 and the root with no
            // attributes.
            switch (_SysType)
            {
                case modConstants.SysType.Individual:
                    nType = 1;
                    root.SetAttribute("TPFIRSTNAME", TPFirstName);
                    root.SetAttribute("TPLASTNAME", LastName);
                    root.SetAttribute("SPFIRSTNAME", SPFirstName);
                    root.SetAttribute("TAXTYPE", "1040");
                    break;

                case modConstants.SysType.Fiduciary:
                    nType = 2;
                    root.SetAttribute("BUSINESSNAME", BusinessName);
                    root.SetAttribute("TAXTYPE", "1041");
                    break;

                case modConstants.SysType.Partnership:
                    nType = 3;
                    root.SetAttribute("BUSINESSNAME", BusinessName);
                    root.SetAttribute("TAXTYPE", "1065");
                    break;

                case modConstants.SysType.Corporation:
                    nType = 4;
                    root.SetAttribute("BUSINESSNAME", BusinessName);
                    root.SetAttribute("TAXTYPE", "1120");
                    break;

                case modConstants.SysType.SCorporation:
                    nType = 5;
                    root.SetAttribute("BUSINESSNAME", BusinessName);
                    root.SetAttribute("TAXTYPE", "1120S");
                    break;
            }

            // The parsed text is cached in _View, so later calls reuse it without reading the
            // database again.
            if (string.IsNullOrEmpty(_View))
            {
                switch (WhichSystem)
                {
                    case modConstants.SysType.Individual:
                        // Individual returns go to LegacyParse with the return ID, while every
                        // other type goes to the business parser with nType, e.g. Partnership
                        // passes 3.
                        _View = new TSTaxParse().LegacyParse(DBPath + "\\" + _ID.ToString(), _ReturnID);
                        break;
                    default:
                        _View = new EvlaVoBusinessParse().Parse(DBPath + "\\" + _ID.ToString(), nType);
                        break;
                }
            }

            // Returns an empty string when the text has no characters besides line breaks.
            strLines = Strings.Split(_View, "\r\n", -1, Microsoft.VisualBasic.CompareMethod.Binary);

            // Joining drops the separators, so a view of "\r\n\r\n" splits into three empty
            // strings, joins to length 0 and yields an empty result.
            if (Strings.Len(Strings.Join(strLines, "")) > 0)
            {
                //
                // Output all readable lines.
                // 
                for (int i = 0, loopTo = Information.UBound(strLines, 1); i <= loopTo; i++)
                {
                    // Each line has its own try, so one bad line is logged and skipped while the
                    // rest are still converted.
                    try
                    {
                        strLines[i] = Strings.Trim(strLines[i]);
                        if (Strings.Len(strLines[i]) > 0)
                        {
                            // Lines are trimmed first, so a tab here is kept only when the line
                            // ends in text.
                            switch (Strings.Left(strLines[i], 1))
                            {
                                // Only a leading tab marks a field line; any other first character
                                // is tried as a form heading.
                                case "\t":
                                    {
                                        // Everything before the first comma is the field name and
                                        // the rest is its data; "\tLINE1,100" gives NAME LINE1 and
                                        // DATA 100.
                                        long pos = Strings.InStr(1, strLines[i], ",", Microsoft.VisualBasic.CompareMethod.Binary);
                                        // With no comma, pos is 0 and Left gets length -1, which
                                        // throws; the catch below drops that line.
                                        string fieldName = Strings.Left(strLines[i], (int)(pos - 1L));
                                        fieldName = fieldName.Replace("\t", "");
                                        var oField = doc.CreateElement("FIELD");
                                        oField.SetAttribute("NAME", fieldName);
                                        // A field line before any form heading finds taxform null;
                                        // the exception is caught and the line dropped.
                                        taxform.AppendChild(oField);
                                        // Mid is 1-based, so starting at pos + 1 takes everything
                                        // after the first comma, including any later commas.
                                        string fieldData = Strings.Mid(strLines[i], (int)(pos + 1L));
                                        oField.SetAttribute("DATA", fieldData);
                                        break;
                                    }

                                default:
                                    {
                                        // A heading such as "F1040.1.X.2" gives NAME F1040,
                                        // INSTANCEMAJOR 1 and INSTANCEMINOR 2; lines without a dot
                                        // are ignored.
                                        string[] strSplit = Strings.Split(strLines[i], ".", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                        // At least two dot-separated parts are needed, so
                                        // "F1040.1" qualifies but "F1040" does not.
                                        if (Information.UBound(strSplit, 1) >= 1)
                                        {
                                            // Each heading starts a new current form, and later
                                            // field lines attach to it until the next heading; a
                                            // dotless line leaves the previous form current.
                                            taxform = doc.CreateElement("TAXFORM");
                                            taxform.SetAttribute("NAME", strSplit[0]);
                                            // The third part, such as "X" in "F1040.1.X.2", is not
                                            // written anywhere.
                                            taxform.SetAttribute("INSTANCEMAJOR", strSplit[1]);
                                            // INSTANCEMINOR is written only when the fourth part
                                            // parses to a number above zero.
                                            if (Information.UBound(strSplit, 1) >= 3 && Conversion.Val(strSplit[3]) > 0.0)
                                                taxform.SetAttribute("INSTANCEMINOR", strSplit[3]);
                                            root.AppendChild(taxform);
                                        }

                                        break;
                                    }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are written only when logging is switched on; otherwise the
                        // failed line vanishes silently.
                        if (modConstants.bLog)
                            modConstants.WriteLog("TSTaxClient.ToXML>>>>>" + ex.Message);
                    }
                }

                // The root is attached only after all lines are processed, so its TAXFORM children
                // appear in the order of the text.
                doc.AppendChild(root);
                MemoryStream memStream = new MemoryStream();
                doc.Save(memStream);
                // Read back as the UTF-8 that Save writes, its byte-order mark dropped.
                sXML = new StreamReader(new MemoryStream(memStream.ToArray())).ReadToEnd();
            }
            else
                sXML = string.Empty;
            // Callers get an empty string rather than null when the view holds no content.
            return sXML;
        }

        /// <summary>
        /// Construct a new client
        /// </summary>
        public TSTaxClient()
        {
            // A new client is treated as Individual, with nType 1 and LegacyParse, until
            // WhichSystem is set.
            _SysType = modConstants.SysType.Individual;
        }
    }
}
