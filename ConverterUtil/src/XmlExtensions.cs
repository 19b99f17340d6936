using System.Xml;
using System.Xml.Linq;

namespace ConverterUtil
{
    /// <summary>
    /// Helpers for the return document the view parts build:
    /// a TAXRETURN root holding TAXFORM elements (NAME, and INSTANCEMAJOR for the instance), each
    /// holding FIELD elements with NAME and DATA attributes.
    /// Rows appended to a form are ROW elements inside it, with columns FIELD NAME="Col1".."ColN"
    /// and the optional row code and occurrence as the CODE and OCCUR attributes.
    /// </summary>
    public static class XmlExtensions
    {
        #region Forms

        /// <summary>
        /// The TAXRETURN root element, null when the document has none.
        /// </summary>
        public static XmlElement GetTaxReturn(this XmlDocument doc)
        {
            return doc.SelectSingleNode("/TAXRETURN") as XmlElement;
        }

        /// <summary>
        /// The first TAXFORM with this NAME in the document's return, null when there is none.
        /// </summary>
        public static XmlElement GetForm(this XmlDocument doc, string name)
        {
            return doc.GetTaxReturn().GetForm(name);
        }

        /// <summary>
        /// The first TAXFORM with this NAME in the return holding the element (the element may be
        /// the TAXRETURN itself or one of its forms), null when there is none.
        /// </summary>
        public static XmlElement GetForm(this XmlElement element, string name)
        {
            return element.GetForms(name).Item(0) as XmlElement;
        }

        /// <summary>
        /// Every TAXFORM with this NAME in the document's return.
        /// </summary>
        public static XmlNodeList GetForms(this XmlDocument doc, string name)
        {
            return doc.GetTaxReturn().GetForms(name);
        }

        /// <summary>
        /// Every TAXFORM with this NAME in the return holding the element.
        /// </summary>
        public static XmlNodeList GetForms(this XmlElement element, string name)
        {
            return TaxReturnOf(element).SelectNodes("TAXFORM [ @NAME='" + name + "' ]");
        }

        /// <summary>
        /// The first TAXFORM with this NAME in the document's return, added when there is none.
        /// </summary>
        public static XmlElement GetOrAddForm(this XmlDocument doc, string name)
        {
            return doc.GetTaxReturn().GetOrAddForm(name);
        }

        /// <summary>
        /// The TAXFORM with this NAME and INSTANCEMAJOR in the document's return, added when there
        /// is none.
        /// </summary>
        public static XmlElement GetOrAddForm(this XmlDocument doc, string name, string instance)
        {
            return doc.GetTaxReturn().GetOrAddForm(name, instance);
        }

        /// <summary>
        /// The first TAXFORM with this NAME in the return holding the element, added when there is
        /// none.
        /// </summary>
        public static XmlElement GetOrAddForm(this XmlElement element, string name)
        {
            return element.GetForm(name) ?? element.AddForm(name);
        }

        /// <summary>
        /// The TAXFORM with this NAME and INSTANCEMAJOR in the return holding the element, added
        /// with that instance when there is none.
        /// </summary>
        public static XmlElement GetOrAddForm(this XmlElement element, string name, string instance)
        {
            XmlElement form = TaxReturnOf(element).SelectSingleNode(
                "TAXFORM [ @NAME='" + name + "' ] [ @INSTANCEMAJOR='" + instance + "' ]") as XmlElement;

            if (form == null)
            {
                form = element.AddForm(name);
                form.SetAttribute("INSTANCEMAJOR", instance);
            }

            return form;
        }

        /// <summary>
        /// Appends a new, empty TAXFORM with this NAME to the return holding the element.
        /// </summary>
        /// <returns>The new form</returns>
        public static XmlElement AddForm(this XmlElement element, string name)
        {
            XmlElement taxReturn = TaxReturnOf(element);
            XmlElement form = taxReturn.OwnerDocument.CreateElement("TAXFORM");
            form.SetAttribute("NAME", name);
            taxReturn.AppendChild(form);
            return form;
        }

        /// <summary>
        /// The TAXRETURN element holding the element: itself, its nearest TAXRETURN ancestor, or
        /// else the document's root.
        /// </summary>
        private static XmlElement TaxReturnOf(XmlElement element)
        {
            for (XmlNode node = element; node is XmlElement; node = node.ParentNode)
            {
                if (node.Name == "TAXRETURN")
                {
                    return (XmlElement)node;
                }
            }

            return element.OwnerDocument.DocumentElement;
        }

        #endregion

        #region Fields

        /// <summary>
        /// The DATA of the form's FIELD with this NAME; null when the form has no such field.
        /// </summary>
        public static string GetFieldData(this XmlElement form, string name)
        {
            XmlElement field = GetField(form, name);
            return field == null ? null : field.GetAttribute("DATA");
        }

        /// <summary>
        /// The DATA of the form's FIELD with this numeric NAME; null when there is no such field.
        /// </summary>
        public static string GetFieldData(this XmlElement form, int name)
        {
            return form.GetFieldData(name.ToString());
        }

        /// <summary>
        /// Sets the DATA of the form's FIELD with this NAME, adding the field when it is missing.
        /// Null data is written as empty.
        /// </summary>
        public static void SetFieldData(this XmlElement form, string name, string data)
        {
            XmlElement field = GetField(form, name);
            if (field == null)
            {
                field = form.OwnerDocument.CreateElement("FIELD");
                field.SetAttribute("NAME", name);
                form.AppendChild(field);
            }

            field.SetAttribute("DATA", data ?? string.Empty);
        }

        /// <summary>
        /// Sets the form's FIELD with this NAME to the number.
        /// </summary>
        public static void SetFieldData(this XmlElement form, string name, int data)
        {
            form.SetFieldData(name, data.ToString());
        }

        /// <summary>
        /// Adds the text to the end of the field's DATA (the field is added when missing).
        /// </summary>
        public static void AppendFieldData(this XmlElement form, string name, string data)
        {
            form.SetFieldData(name, form.GetFieldData(name) + data);
        }

        /// <summary>
        /// True when the form has a FIELD with this NAME.
        /// </summary>
        public static bool HasField(this XmlElement form, string name)
        {
            return GetField(form, name) != null;
        }

        /// <summary>
        /// True when the form has a FIELD with this NAME and its DATA is not empty.
        /// </summary>
        public static bool HasFieldAndDataIsNOTEmpty(this XmlElement form, string name)
        {
            return !string.IsNullOrEmpty(form.GetFieldData(name));
        }

        /// <summary>
        /// True when the form has a FIELD with this numeric NAME and its DATA is not empty.
        /// </summary>
        public static bool HasFieldAndDataIsNOTEmpty(this XmlElement form, int name)
        {
            return form.HasFieldAndDataIsNOTEmpty(name.ToString());
        }

        /// <summary>
        /// Gives the form's FIELD <paramref name="oldName"/> the NAME <paramref name="newName"/>;
        /// nothing happens when the field is missing.
        /// </summary>
        public static void RenameField(this XmlElement form, string oldName, string newName)
        {
            XmlElement field = GetField(form, oldName);
            if (field != null)
            {
                field.SetAttribute("NAME", newName);
            }
        }

        /// <summary>
        /// How many FIELD elements the form holds.
        /// </summary>
        public static int GetFieldCount(this XmlElement form)
        {
            return form.SelectNodes("FIELD").Count;
        }

        /// <summary>
        /// The form's FIELD with this NAME, null when there is none.
        /// </summary>
        private static XmlElement GetField(XmlElement form, string name)
        {
            foreach (XmlNode node in form.ChildNodes)
            {
                if (node is XmlElement && node.Name == "FIELD" && ((XmlElement)node).GetAttribute("NAME") == name)
                {
                    return (XmlElement)node;
                }
            }

            return null;
        }

        #endregion

        #region Rows

        /// <summary>
        /// Appends a one-column row to the form.
        /// </summary>
        /// <param name="form">Form receiving the row</param>
        /// <param name="data">Column 1</param>
        /// <param name="code">Row code (CODE attribute), none when null</param>
        /// <param name="occurrence">Row occurrence (OCCUR attribute), none when null</param>
        /// <returns>The new ROW element</returns>
        public static XmlElement AppendRow(this XmlElement form, string data, string code = null, string occurrence = null)
        {
            return form.AppendRow(new string[] { data }, code, occurrence);
        }

        /// <summary>
        /// Appends a row to the form: a ROW element with one FIELD per value, named Col1..ColN in
        /// order, blank values included.
        /// </summary>
        /// <param name="form">Form receiving the row</param>
        /// <param name="data">Column values</param>
        /// <param name="code">Row code (CODE attribute), none when null</param>
        /// <param name="occurrence">Row occurrence (OCCUR attribute), none when null</param>
        /// <returns>The new ROW element</returns>
        public static XmlElement AppendRow(this XmlElement form, string[] data, string code = null, string occurrence = null)
        {
            XmlElement row = form.OwnerDocument.CreateElement("ROW");

            if (code != null)
            {
                row.SetAttribute("CODE", code);
            }

            if (occurrence != null)
            {
                row.SetAttribute("OCCUR", occurrence);
            }

            for (int i = 0; i < data.Length; i++)
            {
                row.SetFieldData("Col" + (i + 1).ToString(), data[i]);
            }

            form.AppendChild(row);
            return row;
        }

        #endregion

        #region Attributes and conversions

        /// <summary>
        /// The element's NAME attribute (its tag name when it has none), for log messages.
        /// </summary>
        public static string GetElementName(this XmlElement element)
        {
            return element.HasAttribute("NAME") ? element.GetAttribute("NAME") : element.Name;
        }

        /// <summary>
        /// The attribute as an integer, 0 when it is missing or not a number.
        /// </summary>
        public static int GetAttributeInt(this XmlElement element, string name)
        {
            return element.GetAttribute(name).ToInt();
        }

        /// <summary>
        /// Sets the attribute to the number.
        /// </summary>
        public static void SetAttribute(this XmlElement element, string name, int value)
        {
            element.SetAttribute(name, value.ToString());
        }

        /// <summary>
        /// A LINQ copy of the document.
        /// </summary>
        public static XDocument ToXDocument(this XmlDocument doc)
        {
            using (XmlNodeReader reader = new XmlNodeReader(doc))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// A DOM copy of the document.
        /// </summary>
        public static XmlDocument ToXmlDocument(this XDocument xdoc)
        {
            XmlDocument doc = new XmlDocument();
            using (XmlReader reader = xdoc.CreateReader())
            {
                doc.Load(reader);
            }

            return doc;
        }

        #endregion
    }
}
