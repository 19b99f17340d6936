/*
 * Holds one tax return's client identity and a line-based text view, and turns them into XML.
 * ToXML writes a TAXRETURN root whose attributes depend on WhichSystem, then parses View line by
 * line. A line starting with a tab becomes a FIELD under the most recent TAXFORM, and any other
 * line with at least one dot opens a new TAXFORM. Lines that throw while parsing are skipped, and
 * the finished document is returned as a string.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Security.Permissions;
using static TTaxView23.modConstants;

namespace TTaxView23 {
    /// <summary>
    /// Serializable so the whole client, including View and the system type, travels inside the
    /// binary payloads that TTaxClients produces.
    /// </summary>
    [Serializable]
    public class TTaxClient {
        private string _TPFirstName;
        private string _SPFirstName;
        private string _BusinessName;
        private string _LastName;
        private string _ID;
        private string _View;
        private SysType _SysType;
        public TTaxClient() {
            // New clients use the individual system until WhichSystem is set.
            _SysType = SysType.Individual;
        }
        /// <summary>
        /// Raw text parsed by ToXML, with lines separated by CR LF.
        /// </summary>
        internal string View {
            get {
                return _View;
            }
            set {
                _View = value;
            }
        }
        public string BusinessName {
            get {
                return _BusinessName;
            }
            set {
                _BusinessName = value;
            }
        }
        public SysType WhichSystem {
            get {
                return _SysType;
            }
            set {
                _SysType = value;
            }
        }
        public string TPFirstName {
            get {
                return _TPFirstName;
            }
            set {
                _TPFirstName = value;
            }
        }
        public string SPFirstName {
            get {
                return _SPFirstName;
            }
            set {
                _SPFirstName = value;
            }
        }
        public string LastName {
            get {
                return _LastName;
            }
            set {
                _LastName = value;
            }
        }
        public string ID {
            get {
                return _ID;
            }
            set {
                _ID = value;
            }
        }
        public string ToXML() {
            string functionReturnValue = default;
            string[] xLines;
            XmlDocument xOutDoc = new XmlDocument();
            XmlElement xForm = default;
            XmlElement xRoot;
            xRoot = xOutDoc.CreateElement("TAXRETURN");
            // Individual returns carry the two first names and the last name, every other system
            // carries only BusinessName, and a value outside the five cases adds no attributes.
            switch (_SysType) {
                case SysType.Individual: {
                        xRoot.SetAttribute("TPFIRSTNAME", TPFirstName);
                        xRoot.SetAttribute("TPLASTNAME", LastName);
                        xRoot.SetAttribute("SPFIRSTNAME", SPFirstName);
                        xRoot.SetAttribute("TAXTYPE", "1040");
                        break;
                    }

                case SysType.Fiduciary: {
                        xRoot.SetAttribute("BUSINESSNAME", BusinessName);
                        xRoot.SetAttribute("TAXTYPE", "1041");
                        break;
                    }

                case SysType.Partnership: {
                        xRoot.SetAttribute("BUSINESSNAME", BusinessName);
                        xRoot.SetAttribute("TAXTYPE", "1065");
                        break;
                    }

                case SysType.Corporation: {
                        xRoot.SetAttribute("BUSINESSNAME", BusinessName);
                        xRoot.SetAttribute("TAXTYPE", "1120");
                        break;
                    }

                case SysType.SCorporation: {
                        xRoot.SetAttribute("BUSINESSNAME", BusinessName);
                        xRoot.SetAttribute("TAXTYPE", "1120S");
                        break;
                    }
            }

            xLines = Strings.Split(_View, "\r\n");
            // If the view has no characters once its lines are joined, no XML is built and the
            // method returns null.
            if (Strings.Len(Strings.Join(xLines, "")) > 0) {
                for (int i = 0, loopTo = Information.UBound(xLines, 1); i <= loopTo; i++) {
                    try {
                        // Strings.Trim strips only spaces, so the leading tab that marks a field
                        // line survives.
                        xLines[i] = Strings.Trim(xLines[i]);
                        if (Strings.Len(xLines[i]) > 0) {
                            if ((Strings.Left(xLines[i], 1) ?? "") == "\t") {
                                // Text before the first comma is the field name and the rest is
                                // the data, so "\tL1,500" gives NAME "L1" and DATA "500"; with no
                                // comma iComma is 0, Left gets a negative length and throws, and
                                // the catch drops the line.
                                long iComma = Strings.InStr(1, xLines[i], ",");
                                string sField = Strings.Left(xLines[i], (int)iComma - 1);
                                sField = Strings.Replace(sField, "\t", "");
                                var xItem = xOutDoc.CreateElement("FIELD");
                                xItem.SetAttribute("NAME", sField);
                                // If no form line has been seen yet, xForm is null, this throws
                                // and the field is dropped; DATA is set after appending and still
                                // reaches the output because the element is held by reference.
                                xForm.AppendChild(xItem);
                                string sData = Strings.Mid(xLines[i], (int)iComma + 1);
                                xItem.SetAttribute("DATA", sData);
                            }
                            else {
                                // A line such as "A.1" gives NAME "A" and INSTANCEMAJOR "1"; with
                                // four or more parts the fourth becomes INSTANCEMINOR only when it
                                // reads as a number above zero, and a line without a dot is
                                // ignored.
                                string[] xFormParts = Strings.Split(xLines[i], ".");
                                if (Information.UBound(xFormParts, 1) >= 1) {
                                    xForm = xOutDoc.CreateElement("TAXFORM");
                                    xForm.SetAttribute("NAME", xFormParts[0]);
                                    xForm.SetAttribute("INSTANCEMAJOR", xFormParts[1]);
                                    if (Information.UBound(xFormParts, 1) >= 3) {
                                        if (Conversion.Val(xFormParts[3]) > 0) {
                                            xForm.SetAttribute("INSTANCEMINOR", xFormParts[3]);
                                        }
                                    }

                                    xRoot.AppendChild(xForm);
                                }
                            }
                        }
                    }
                    catch (Exception ex) {
                        // An error on one line is cleared so parsing goes on with the next line.
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }

                // The root is attached only after all forms are built, as the document's single
                // element.
                xOutDoc.AppendChild(xRoot);
                var stream = new MemoryStream();
                xOutDoc.Save(stream);
                // Read back as the UTF-8 that Save writes, its byte-order mark dropped.
                functionReturnValue = new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd();
            }

            return functionReturnValue;
        }
    }
}
