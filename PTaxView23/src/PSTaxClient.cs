/*
 * Holds one client's names, ID, return type and parsed return text, and turns them into a
 * TAXRETURN XML string. The loader fills the properties and View; ToXML then writes the name
 * attributes that suit WhichSystem and rebuilds View's lines as TAXFORM elements holding FIELD
 * children. The class is serializable, so a PSTaxClients collection can binary-serialize it with
 * its private fields.
 */
using System.IO;
using System;
using Microsoft.VisualBasic;
using System.Xml;
using System.Text;

namespace PTaxView23
{
    [Serializable()]
    public class PSTaxClient 
    {
        private string _TPFirstName;
        private string _SPFirstName;
        private string _BusinessName;
        private string _LastName;
        private string _ID;
        /// <summary>
        /// Raw parsed return text as CRLF-separated lines. A line without a comma starts a form,
        /// and a line with a comma is a name,value field; ToXML depends on this layout.
        /// </summary>
        private string _View;

        /// <summary>
        /// The constructor sets this to Individual, so a client built without setting WhichSystem
        /// serializes with TAXTYPE 1040.
        /// </summary>
        private Module1.SysType _SysType;

        public PSTaxClient()
        {
            this._SysType = Module1.SysType.Individual;
        }

        /// <summary>
        /// Internal, so only code in this assembly, such as the loader, can set the text that ToXML
        /// parses.
        /// </summary>
        internal string View
        {
            get
            {
                return this._View;
            }
            set
            {
                this._View = value;
            }
        }

        public string BusinessName
        {
            get
            {
                return this._BusinessName;
            }
            set
            {
                this._BusinessName = value;
            }
        }

        public Module1.SysType WhichSystem
        {
            get
            {
                return this._SysType;
            }
            set
            {
                this._SysType = value;
            }
        }
        public string TPFirstName
        {
            get
            {
                return this._TPFirstName;
            }
            set
            {
                this._TPFirstName = value;
            }
        }

        public string SPFirstName
        {
            get
            {
                return this._SPFirstName;
            }
            set
            {
                this._SPFirstName = value;
            }
        }

        public string LastName
        {
            get
            {
                return this._LastName;
            }
            set
            {
                this._LastName = value;
            }
        }

        public string ID
        {
            get
            {
                return this._ID;
            }
            set
            {
                this._ID = value;
            }
        }

        /// <summary>
        /// Returns the XML text, or null when View holds no text. Each form line opens a new
        /// TAXFORM under the root, and each following field line becomes a FIELD of the latest
        /// form, so the order of the lines decides the nesting.
        /// </summary>
        public string ToXML()
        {
            string ToXML;

            ToXML = null;

            XmlDocument xmlDoc = new XmlDocument();

            XmlElement el;
            XmlElement elForm = null;
            XmlElement elThis;

            elThis = xmlDoc.CreateElement("TAXRETURN");

            elThis.SetAttribute("ID", this.ID);

            // A value outside the five cases adds nothing here, leaving only the ID attribute on
            // the root.
            switch (this._SysType)
            {
                case Module1.SysType.Individual:
                    elThis.SetAttribute("TPFIRSTNAME", this.TPFirstName);
                    elThis.SetAttribute("TPLASTNAME", this.LastName);
                    elThis.SetAttribute("SPFIRSTNAME", this.SPFirstName);
                    elThis.SetAttribute("TAXTYPE", "1040");
                    break;

                case Module1.SysType.Fiduciary:
                    elThis.SetAttribute("BUSINESSNAME", this.BusinessName);
                    elThis.SetAttribute("TAXTYPE", "1041");
                    break;

                case Module1.SysType.Partnership:
                    elThis.SetAttribute("BUSINESSNAME", this.BusinessName);
                    elThis.SetAttribute("TAXTYPE", "1065");
                    break;

                case Module1.SysType.Corporation:
                    elThis.SetAttribute("BUSINESSNAME", this.BusinessName);
                    elThis.SetAttribute("TAXTYPE", "1120");
                    break;

                case Module1.SysType.SCorporation:
                    elThis.SetAttribute("BUSINESSNAME", this.BusinessName);
                    elThis.SetAttribute("TAXTYPE", "1120S");
                    break;
            }
            
            // Strings.Split on a null View returns one empty string, so the join test below also
            // catches a missing view.
            string[] lines = Strings.Split(this._View, "\r\n");
            
            // Lines holding only spaces still pass this test; they are trimmed to empty below and
            // skipped, giving a TAXRETURN with no forms.
            if (Strings.Len(Strings.Join(lines, "")) > 0)
            {
                for (int i = 0, loopTo = Information.UBound(lines, 1); i <= loopTo; i++)
                {
                    // An exception on one line drops only that line, and the loop goes on to the
                    // next.
                    try
                    {
                        // Strings.Trim strips spaces only, so leading tabs survive here and are
                        // removed from field names below.
                        lines[i] = Strings.Trim(lines[i]);
                        if (Strings.Len(lines[i]) > 0)
                        {
                            // The first comma ends the name, so any later commas stay in the data.
                            if (lines[i].Contains(","))
                            {
                                // InStr is 1-based. In "AMT,1,200" the comma is at 4, Left takes 3
                                // characters to give "AMT", and Mid from 5 gives "1,200".
                                long lngPos = Strings.InStr(1, lines[i], ",");
                                string strElName = Strings.Left(lines[i], (int)(lngPos - 1L));
                                strElName = Strings.Replace(strElName, "\t", "");
                                el = xmlDoc.CreateElement("FIELD");
                                el.SetAttribute("NAME", strElName);
                                elForm.AppendChild(el);
                                string strData = Strings.Mid(lines[i], (int)(lngPos + 1L));
                                el.SetAttribute("DATA", strData);
                            }
                            else
                            {
                                elForm = xmlDoc.CreateElement("TAXFORM");
                                // Every ".0" in the line is removed, not just a trailing one:
                                // "ABC.0" becomes "ABC" and "A.01" becomes "A1". Tabs in form
                                // lines are kept.
                                elForm.SetAttribute("NAME", lines[i].Replace(".0", ""));
                                elThis.AppendChild(elForm);
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            else
            {
                return ToXML;
            }
                        
            xmlDoc.AppendChild(elThis);

            MemoryStream outStream = new MemoryStream();

            xmlDoc.Save(outStream);

            // The bytes are read back as the UTF-8 that XmlDocument.Save writes, its byte-order
            // mark dropped.
            ToXML = new StreamReader(new MemoryStream(outStream.ToArray())).ReadToEnd();

            return ToXML;
        }
    }
}
