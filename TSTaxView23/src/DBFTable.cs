using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TSTaxView23
{
    internal class DBFTable
    {
        #region Private Members & Classes

        private DataSet _DS;

        /// <summary>
        /// One 32-byte field descriptor from the DBF header, reduced to name, type letter and
        /// length.
        /// </summary>
        private class dbfField
        {
            private string m_Field;
            private string m_FieldType;
            private int m_Length;
            private byte[] m_FieldInfo;

            /// <summary>
            /// Construct a new DBF Field based on incoming binary data
            /// </summary>
            /// <param name="oBytes">Byte array of the field definition</param>
            public dbfField(byte[] oBytes)
            {
                m_FieldInfo = oBytes;

                // The descriptor layout is fixed: name from offset 0 up to the first NUL, type
                // letter at offset 11 and length byte at offset 16.
                System.IO.MemoryStream oMS = new System.IO.MemoryStream(oBytes);
                System.IO.BinaryReader oRead = new System.IO.BinaryReader(oMS);
                //
                // Read the field, the type and the length from the field information
                // 
                do
                    m_Field += (oRead.ReadChar());
                while (!(m_Field.Contains("\0") || oMS.Position > 31));
                m_Field = m_Field.Replace("\0", "");

                oMS.Position = 11;
                m_FieldType = oRead.ReadChar().ToString();

                oMS.Position = 16;
                // The length is one unsigned byte, so a field is at most 255 bytes wide.
                m_Length = oRead.ReadByte();
                oRead.Close();
                oMS.Close();
            }

            #region Properties

            public int Length
            {
                get
                {
                    return m_Length;
                }

                set
                {
                    m_Length = value;
                }
            }

            public string Name
            {
                get
                {
                    return m_Field;
                }
                set
                {
                    m_Field = value;
                }
            }

            public string Type
            {
                get
                {
                    return m_FieldType;
                }
                set
                {
                    m_FieldType = value;
                }
            }

            #endregion
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Set to the first of EIN, SSN or PRI_SSN met among the column names, upper-cased, and
        /// never replaced after that.
        /// </summary>
        public string UniqueIDField;

        /// <summary>
        /// True once any column is named RETURNID, in any case and ignoring spaces.
        /// </summary>
        public bool HasReturnID;

        /// <summary>
        /// Construct a new DBF_File Object
        /// </summary>
        public DBFTable()
        {
            _DS = new DataSet();
        }

        /// <summary>
        /// Performa a DataTable.Query Command return a collection of resulting data rows
        /// </summary>
        /// <param name="Sql">Standard Sql statement</param>
        /// <returns>Collection of DataRows</returns>
        public List<DataRow> Query(string Sql)
        {
            List<DataRow> oResult = new List<DataRow>();

            // Returns an empty list when no file has been read or the table has no rows, so
            // callers never see a null.
            if (_DS.Tables.Count > 0 && _DS.Tables[0].Rows.Count > 0)
            {
                // The string is a DataTable.Select filter expression, not full SQL.
                foreach (DataRow oRow in _DS.Tables[0].Select(Sql))
                    oResult.Add(oRow);
            }
            return oResult;
        }

        #endregion

        #region Private Methods and Classes

        /// <summary>
        /// Parse one binary record into a new row of the table
        /// </summary>
        /// <param name="oFields">Field definitions of the table</param>
        /// <param name="oBytes">Binary data of the record</param>
        private void ParseRecord(ArrayList oFields, byte[] oBytes)
        {
            // The row is added before parsing, so a read that throws part way leaves a partly
            // filled row in the table.
            DataRow oRow = _DS.Tables[0].Rows.Add();
            System.IO.MemoryStream memStream = new System.IO.MemoryStream(oBytes);
            System.IO.BinaryReader oRead = new System.IO.BinaryReader(memStream);

            // The loop runs to Count - 1, so the last field definition is never read into the row.
            for (int i = 1; i < oFields.Count; i++)
            {
                dbfField field = (dbfField)oFields[i - 1];
                string value = string.Empty;

                if (field.Length != 0)
                {
                    // Starts each column as empty so skipped types still hold a string rather than
                    // DBNull.
                    oRow[field.Name] = string.Empty;
                    switch (field.Type)
                    {
                        case "C": // Characters
                            {
                                byte[] dataBytes = oRead.ReadBytes(field.Length);
                                // Code page 1252 decodes the bytes; Trim removes the space padding
                                // of fixed-width text.
                                value = Strings.Trim(Encoding.GetEncoding(1252).GetString(dataBytes));
                                break;
                            }

                        case "D": // Date
                            {
                                byte[] dataBytes = oRead.ReadBytes(field.Length);
                                value = Strings.Trim(Encoding.GetEncoding(1252).GetString(dataBytes));
                                break;
                            }

                        case "L": // Boolean
                            {
                                // A logical field takes a single character in the record.
                                value = oRead.ReadChar().ToString();
                                break;
                            }

                        case "@":
                            {
                                // This type is read as eight bytes and discarded, leaving the
                                // column empty.
                                oRead.ReadDouble();
                                break;
                            }

                        case "O": // Double
                        case "Y":
                            {
                                // Eight-byte binary doubles, or for currency an eight-byte integer
                                // scaled by 10000, turned to text with the current culture.
                                value = field.Type == "Y" ? Conversions.ToString(oRead.ReadInt64() / 10000m) : Conversions.ToString(oRead.ReadDouble());
                                break;
                            }

                        case "N":
                            {
                                byte[] dataBytes = oRead.ReadBytes(field.Length);
                                value = Strings.Trim(Encoding.GetEncoding(1252).GetString(dataBytes));

                                // Exponent notation such as "1.5E+3" is rewritten as a plain
                                // number, here "1500".
                                if (value.Contains("E"))
                                {
                                    value = Convert.ToDouble(value).ToString();
                                }
                                break;
                            }

                        case "+":
                            {
                                oRead.ReadBytes(field.Length);
                                break;
                            }

                        default:
                            { // Unknown..skip.
                                oRead.ReadBytes(field.Length);
                                break;
                            }
                    }

                    if (!string.IsNullOrEmpty(field.Name))
                        oRow[field.Name] = value.Trim();
                }
            }
        }

        /// <summary>
        /// Open the selected dbf and read the contents
        /// </summary>
        /// <param name="FileToRead">Absolute path to dbf file</param>
        public void OpenAndRead(string FileToRead)
        {
            try
            {
                // A missing file leaves the previous table in place and no error is raised.
                if (!File.Exists(FileToRead))
                    return;
                else
                {

                    Byte[] input = File.ReadAllBytes(FileToRead);
                    System.IO.MemoryStream memStream = new System.IO.MemoryStream(input);
                    System.IO.BinaryReader oRead = new System.IO.BinaryReader(memStream);
                    //
                    // Make place holder variables for the number of records, the start of binary data and the 
                    // total length of the record.
                    // 
                    int intRecords;
                    int intStartOfData;
                    int intRecordLength;

                    ArrayList oFields = new ArrayList();

                    //
                    // Create the in-memory DataSet
                    // 
                    _DS = new DataSet();
                    //
                    // Position stream at the number of records in the binary file
                    // 
                    memStream.Position = 4;
                    //
                    // Read the binary data
                    // 
                    intRecords = oRead.ReadInt32();
                    // A file with zero records gets no table at all, so Query returns an empty
                    // list for it.
                    if (intRecords > 0)
                    {
                        //
                        // Position the memory stream to the 8th byte of the binary data
                        //    
                        memStream.Position = 8;
                        intStartOfData = oRead.ReadUInt16();
                        //
                        // Position the memory stream to the 10th byte of the bindary data
                        // 
                        memStream.Position = 10;
                        intRecordLength = oRead.ReadUInt16();
                        //
                        // Position the memory strea to the 32byte of binary data, where the field definition
                        // info begins
                        // 
                        memStream.Position = 32;
                        DataTable oDataTable = new DataTable();
                        //
                        // Read field definitions  
                        // 
                        while (memStream.Position < intStartOfData)
                        {
                            byte[] oBytes = oRead.ReadBytes(32);
                            dbfField oField = new dbfField(oBytes);
                            oFields.Add(oField);
                            DataColumn oDataColumn = new DataColumn(oField.Name, typeof(string));
                            oDataTable.Columns.Add(oDataColumn);

                            switch (oField.Name.Trim().ToUpper())
                            {
                                case "RETURNID":
                                    HasReturnID = true;
                                    break;

                                default:
                                    break;
                            }

                            if (string.IsNullOrEmpty(UniqueIDField))
                            {
                                switch (oField.Name.Trim().ToUpper())
                                {
                                    case "EIN":
                                    case "SSN":
                                    case "PRI_SSN":
                                        UniqueIDField = oField.Name.Trim().ToUpper();
                                        break;

                                    default:
                                        break;
                                }
                            }
                        }
                        _DS.Tables.Add(oDataTable);

                        //
                        // Read each record of data
                        // 
                        for (int i = 1; i <= intRecords; i++)
                        {
                            // position the memory stream
                            memStream.Position = intStartOfData + intRecordLength * (i - 1) + 1;
                            byte[] oBytes = oRead.ReadBytes(intRecordLength);
                            ParseRecord(oFields, oBytes);
                        }
                    }
                    memStream.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
