/*
 * Turns a vendor return file into the same flat "NAME.n" plus "\tfield,value" dump format from one
 * of two sources. Parse picks the newest file sharing the vendor file's base name, gets its zip
 * password from TSDecryptor, and extracts it into a new temporary folder. It then converts the
 * first extracted non-zip file as XML through CreateDumpFormat and AppendDump, and deletes the
 * folder. LegacyParse reads the directory's DBF tables instead, keeping only rows whose RETURNID
 * equals the given ID, and shares the DBF.DictDBF cache. ExtractZipFile writes only entries that
 * IsInsideFolder places under the output folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using TSDecrypt;
using System.Linq;

namespace TSTaxView23
{

    class TSTaxParse
    {
        public TSTaxParse()
        {

        }
        
        /// <summary>
        /// Extracts every file entry into outFolder, keeping each entry's relative path; a failed
        /// entry is logged and skipped, and extraction goes on with the next one.
        /// </summary>
        public void ExtractZipFile(string archiveFilenameIn, string password, string outFolder)
		{
			ZipFile zf = null;
			try
			{
				FileStream fs = File.OpenRead(archiveFilenameIn);
				zf = new ZipFile(fs);
				if (!String.IsNullOrEmpty(password))
				{
					zf.Password = password;		// AES encrypted entries are handled automatically
				}
				foreach (ZipEntry zipEntry in zf)
				{
					if (!zipEntry.IsFile)
					{
						continue;			// Ignore directories
					}
					String entryFileName = zipEntry.Name;

					string fullZipToPath = Path.Combine(outFolder, entryFileName);
					// An entry name containing ".." or a rooted path could resolve outside
					// outFolder, so such entries are logged and not written.
					if (!IsInsideFolder(outFolder, fullZipToPath))
					{
						if (modConstants.bLog)
							modConstants.WriteLog("TSTaxParse.Extract>>>>>Entry outside output folder skipped: " + entryFileName);
						continue;
					}
                    
					// The unpacked length is available in the zipEntry.Size property.
					byte[] buffer = new byte[4096];		// 4K is optimum
					Stream zipStream = zf.GetInputStream(zipEntry);

					string directoryName = Path.GetDirectoryName(fullZipToPath);
					// Creates any subfolders named in the entry path before the file is created.
					if (directoryName.Length > 0)
						Directory.CreateDirectory(directoryName);

					// Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
					// of the file, but does not waste memory.
					// The "using" will close the stream even if an exception occurs.
					try
					{
						// File.Create overwrites an existing file with the same name.
						using (FileStream streamWriter = File.Create(fullZipToPath))
						{
							StreamUtils.Copy(zipStream, streamWriter, buffer);
						}
					}
					catch (Exception ex)
					{
                        if (modConstants.bLog)
                            modConstants.WriteLog("TSTaxParse.Extract>>>>>" + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
                if (modConstants.bLog)
                    modConstants.WriteLog("TSTaxParse.Extract2>>>>>" + ex.Message);
			}
			finally
			{
				if (zf != null)
				{
					zf.IsStreamOwner = true; // Makes close also shut the underlying stream
					zf.Close(); // Ensure we release resources
				}
			}
		}

		private static bool IsInsideFolder(string baseFolder, string path)
		{
			// An empty base folder means the current directory; the separator is appended so
			// "C:\out" accepts "C:\out\a.xml" but not "C:\outside\a.xml".
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;
			// The comparison ignores case, matching Windows path rules.
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}


        /// <summary>
        /// Parses the evlavo data file. Checks the directory, find files from EvlaVo
        /// and returns the file contents necessary for TaxView
        /// </summary>
        /// <param name="VendorFile"></param>
        public string Parse(string VendorFile)
        {
            // A new GUID folder per call keeps concurrent or repeated parses from mixing their
            // extracted files.
            string tmpDir = System.IO.Path.GetTempPath() + "\\" + Guid.NewGuid().ToString() + "\\";

            string mContents = string.Empty;
            string sPath  = System.IO.Path.GetDirectoryName(VendorFile);
            // The original extension is dropped, so the newest file with the same base name and
            // any extension is used instead.
            VendorFile    = GetIRCZipFile(sPath, System.IO.Path.GetFileNameWithoutExtension(VendorFile));
            if (!string.IsNullOrEmpty(VendorFile))
            {
                // The password is derived from the chosen file, so it must be fetched after
                // GetIRCZipFile picks the file.
                string zipPassword = TSDecryptor.GetPassForZip(VendorFile);
                // The folder exists even when nothing extracts, and it goes with the decrypted
                // files once the dump is made.
                Directory.CreateDirectory(tmpDir);
                try
                {
                    ExtractZipFile(VendorFile, zipPassword, tmpDir);  // Password all files are encrypted with

                    // Only the top level of the folder is listed, so files extracted into
                    // subfolders are not considered.
                    string[] arrFiles = Directory.GetFiles(tmpDir, "*.*");
                    string[] arrDataFiles = arrFiles.Where(val => !val.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (arrDataFiles.Length > 0)
                    {
                        // Only the first data file that Directory.GetFiles returns is converted;
                        // any others are ignored.
                        mContents = CreateDumpFormat(arrDataFiles[0]);
                    }
                }
                finally
                {
                    // The temporary folder is deleted recursively even when conversion throws, and
                    // the exception then reaches the caller.
                    Directory.Delete(tmpDir, true);
                }
            }
           
            return mContents;
        }

       
        // generate a filelisting of all files passed in sFilter
        // this is used to locate EvlaVo *.DBF files

        private void AddFiles(ref string[] sFiles, string sPath, string sFilter)
        {

            // A null array is replaced by the directory listing; otherwise each match is appended
            // by growing the array one slot at a time.
            if (sFiles == null)
            {
                sFiles = System.IO.Directory.GetFiles(sPath, sFilter);
            }
            else
            {

                string[] sTempFiles;
                sTempFiles = System.IO.Directory.GetFiles(sPath, sFilter);
                int nUBoundCount = sFiles.GetUpperBound(0);
                for (int i = 0; i <= sTempFiles.GetUpperBound(0); i++)
                {

                    nUBoundCount++;
                    Array.Resize(ref (sFiles), nUBoundCount + 1);
                    sFiles[nUBoundCount] = sTempFiles[i];
                }

            }

        }

        private void AddFile(ref string[] sFiles, string sFile)
        {

            // Grows the array by one and stores sFile in the new last slot; sFiles must not be
            // null.
            Array.Resize(ref (sFiles), sFiles.GetUpperBound(0) + 2);
            sFiles[sFiles.GetUpperBound(0)] = sFile;


        }

        /// <summary>
        /// Produces the same dump as EvlaVoBusinessParse.Parse, but it matches RETURNID exactly
        /// instead of a substring of the file name and runs without the mutex. A table that fails
        /// is logged when logging is on and skipped.
        /// </summary>
        public string LegacyParse(string sVendorFile, string ReturnID)
        {
            string sTable;
            var mContents = new StringBuilder();
          
            try
            {
                string sDBFPath;
                sDBFPath = Path.GetDirectoryName(sVendorFile);
                // Strips one trailing backslash from the directory before it is searched.
                if ((Microsoft.VisualBasic.Strings.Right(sDBFPath, 1) == @"\"))
                {
                    sDBFPath = Microsoft.VisualBasic.Strings.Left(sDBFPath, Microsoft.VisualBasic.Strings.Len(sDBFPath) - 1);
                }
                string[] sDBFFiles = System.IO.Directory.GetFiles(sDBFPath, "*.dbf");
                string sFileToCheck = Microsoft.VisualBasic.Strings.Replace(Path.GetFileNameWithoutExtension(sVendorFile), "-", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                int Upper = sDBFFiles.GetUpperBound(0);
                for (var i = 0; i <= Upper; i++)
                {
                    try
                    {
                            sTable = Path.GetFileNameWithoutExtension(sDBFFiles[i]);
                            // Mid is 1-based, so tables whose third character is an underscore are
                            // skipped, as is STS_INST.
                            if (sTable.Trim().ToUpper().CompareTo("STS_INST")!= 0 && Microsoft.VisualBasic.Strings.Mid(sTable, 3, 1).CompareTo("_") != 0)
                            {
                                // exclude topic tables
                                if (!sTable.ToUpper().Contains("FORMLIST"))
                                {
                                    DBFTable dt = new DBFTable();

                                    if (DBF.DictDBF.ContainsKey(sDBFFiles[i]) == false)
                                    {
                                        dt.OpenAndRead(sDBFFiles[i]);
                                        DBF.DictDBF.Add(sDBFFiles[i], dt);

                                    }
                                    else
                                    {
                                        dt = DBF.DictDBF[sDBFFiles[i]];
                                    }

                                    // Only tables that report a RETURNID column are queried; the
                                    // others give no rows.
                                    if (dt.HasReturnID)
                                    {
                                        // A null ReturnID is searched as an empty string, and
                                        // single quotes are doubled to keep the literal intact.
                                        var arr = dt.Query("RETURNID = '" + (ReturnID ?? string.Empty).Replace("'", "''") + "'");

                                        if (arr.Count > 0)
                                        {
                                            for (var y = 0; y <= arr.Count - 1; y++)
                                            {
                                                // Row numbers restart at 1 for each table.
                                                mContents.Append(sTable  + "." + (y + 1) + "\r\n");

                                                DataRow r = arr[y];
                                               
                                                for (int x = 0; x <= r.Table.Columns.Count - 1; x++)
                                                {
                                                    if (!string.IsNullOrEmpty(modConstants.GetFieldText(r[x])))
                                                    {
                                                        var sColumn = r.Table.Columns[x].ColumnName;
                                                        var sValue =  modConstants.GetFieldText(r[x]);
                                                        // A TYPE value longer than one character also writes
                                                        // FORMTYPE with its first character, for example
                                                        // "W2" gives FORMTYPE,W.
                                                        if(sColumn.ToUpper().Trim().CompareTo("TYPE") == 0 && !string.IsNullOrEmpty(sValue) && sValue.Length > 1)
                                                        {
                                                            mContents.Append("\tFORMTYPE," + sValue.Trim().Substring(0,1) + "\r\n");
                                                        }
                                                        mContents.Append("\t" + sColumn + "," + sValue.Trim()+ "\r\n");

                                                    }
                                                }


                                            }
                                        }

                                    }
                                }


                            }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debugger.Break();
                        if (modConstants.bLog)
                            modConstants.WriteLog("TSTaxParse.LegacyParse>>>>>" + ex.Message);
                    }

                }


                

            } catch (Exception ex) {
                System.Diagnostics.Debugger.Break();
            }
            return mContents.ToString();
        }

        /// <summary>
        /// Looks for BaseName with any extension in the folder and returns the full path of the one
        /// written most recently, or an empty string if none match.
        /// </summary>
        public string GetIRCZipFile(string Path, string BaseName)
        {
            // we need to find the most current zip modified by looking at the lastwrite timestamp

            string[] arr = System.IO.Directory.GetFiles(Path, BaseName + ".*");

            // The default DateTime is the earliest possible value, so any real file time beats it
            // on the first match.
            DateTime tsLatest = default(DateTime);
            string sFullFileNameToReturn = string.Empty;
            foreach (string fFile in arr)
            {
                var lastModified = File.GetLastWriteTime(fFile);

                // Strictly later only: when two files share a timestamp, the one listed first is
                // kept.
                if (System.DateTime.Compare(lastModified, tsLatest) > 0)
                {
                    tsLatest = lastModified;
                    sFullFileNameToReturn = fFile;
                }
            }


            return sFullFileNameToReturn;

        }

        /// <summary>
        /// Writes one "Name.n" section for Node, then recurses into child elements that hold
        /// elements of their own. Processed maps the trimmed, upper-case element name to the last
        /// number used, so numbering runs across the whole document: a second W2 anywhere is
        /// written as "W2.2".
        /// </summary>
        private void AppendDump(XmlNode Node, StringBuilder Dump, Dictionary<string,string> Processed)
        {
            var sName = Node.Name;
            int cnt = 0;
            string sCount = string.Empty;
            if (Processed.TryGetValue(sName.Trim().ToUpper(), out sCount))
            {
                // Val reads the stored count back as a number, for example "2" gives 2, so this
                // section is numbered 3.
                cnt = (int)Math.Round(Conversion.Val(sCount));
            }

            cnt = cnt + 1;
            Dump.Append(sName + "." + cnt + "\r\n");
            foreach (XmlNode xn in Node.ChildNodes)
            {
                // A child whose first node is text is written as a field line; a child with no
                // nodes at all is skipped entirely.
                if (xn.HasChildNodes && Operators.CompareString(xn.ChildNodes[0].Name, "#text", false) == 0)
                {
                    DateTime asDate;
                    // Text that is not a number and parses as a date is rewritten as yyyy-MM-dd, for
                    // example "3/7/2023" becomes 2023-03-07, while "12.5" stays an amount.
                    if (!Information.IsNumeric(xn.InnerText) && DateTime.TryParse(xn.InnerText, out asDate))
                    {
                        Dump.Append("\t" + xn.Name + "," + asDate.Year.ToString() + "-" +
                            asDate.Month.ToString().PadLeft(2, '0') + "-" + asDate.Day.ToString().PadLeft(2, '0') + "\r\n");
                    }
                    else
                    {
                        Dump.Append("\t" + xn.Name + "," + xn.InnerText + "\r\n");
                    }
                }

            }

            // Nested sections are written only after all of this node's field lines, so each
            // header is followed by its own fields.
            foreach (XmlNode xn in Node.ChildNodes)
            {
                if (xn.HasChildNodes && Operators.CompareString(xn.ChildNodes[0].Name, "#text", false) != 0)
                {
                    AppendDump(xn, Dump, Processed);
                }
            }

            if (Processed.ContainsKey(sName.Trim().ToUpper()))
            {
                Processed.Remove(sName.Trim().ToUpper());
            }
            // The entry is removed and re-added because Add throws on an existing key.
            Processed.Add(sName.Trim().ToUpper(), cnt.ToString());
        }

        /// <summary>
        /// Turns the extracted XML file into the flat dump; the top element name is cut from the
        /// raw text up to the first space, line break, "/" or ">" after it.
        /// </summary>
        private string CreateDumpFormat(string FilePath)
        {
            // The counter map is new on each call, so section numbering restarts for every file.
            Dictionary<string, string> processed = new Dictionary<string, string>();
            XmlDocument xmldoc = new XmlDocument();
            StringBuilder Dump = new System.Text.StringBuilder();

            char[] brk = { ' ', '\t', '\r', '\n', '/', '>' };

            // ReadAllText drops a UTF-8 byte order mark, so the "<?" check below sees the first
            // real character.
            string sContents = File.ReadAllText(FilePath,Encoding.UTF8);
            int nStartIndex  = 0;
            int nDiff=0;
            // encoding="utf-8"?>

            if (sContents.StartsWith("<?") == false)
            {
                // The text is expected to open with "<"; for "<Return version=..." the first break
                // is the space at index 7, so the name is the 6 characters "Return".
                nStartIndex = 1;
                nDiff = sContents.IndexOfAny(brk) - 1;
            }
            else
            {
                // With a declaration the name starts after the first "<" that follows it.
                nStartIndex = sContents.IndexOf('<', sContents.IndexOf("?>")) + 1;
                // For example, in a file that starts with an XML declaration followed by "<Data>",
                // the name runs from just after that "<" to the ">", giving "Data".
                nDiff = sContents.IndexOfAny(brk, nStartIndex) - (nStartIndex);
            }


            string TopElement = sContents.Substring(nStartIndex, nDiff);
           
            var sXml = sContents;
           



            try
             {
                   xmldoc.LoadXml(sXml);
             }
             catch (Exception ex)
             {
                // Only a load error whose message mentions the root element is retried, by reading
                // up to the first element named TopElement and loading just that element; other
                // errors are thrown on to the caller.
                if (ex.Message.ToLower().Contains("root"))
                {
                    var sr = new StringReader(sXml);
                    // Create an XmlReader
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // Fragment conformance lets the reader move past several top-level elements
                    // without failing.
                    settings.ConformanceLevel = ConformanceLevel.Fragment;
                    XmlReader reader = XmlReader.Create(sr, settings);

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (Operators.CompareString (reader.Name, TopElement, false) == 0)
                            {
                                sXml = reader.ReadOuterXml();
                                break;
                            }
                        }
                    }
                    // If no element named TopElement was found, sXml is unchanged and this load
                    // throws again to the caller.
                    xmldoc.LoadXml(sXml);
                }
                else
                    throw;
            }

            // The "//" search returns the first element with that name anywhere in the document,
            // which is the root after a normal load.
            XmlNode oTopNode = xmldoc.SelectSingleNode("//" + TopElement);
            AppendDump(oTopNode, Dump, processed);
            return Dump.ToString();

        }

    }

}
