/*
 * Builds a flat text dump of every DBF table row whose unique-ID field contains the vendor file's
 * base name, taken from the .dbf files in that file's directory. Parse drives the whole run under
 * a process-wide static mutex. Tables are opened once and kept in the shared DBF.DictDBF cache
 * keyed by full path, so later calls reuse them. Each matching row becomes a "TABLE.n" header line
 * followed by tab-indented "column,value" lines. AddFiles and AddFile are array-growing helpers
 * that Parse does not call.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.VisualBasic.FileIO;

using System.Threading;
using static TSTaxView23.modConstants;

namespace TSTaxView23
{
    class EvlaVoBusinessParse
    {
        public EvlaVoBusinessParse()
        {

        }

        /// <summary>
        /// Static and unnamed, so one lock is shared by every instance in this process; it
        /// serializes the check-then-add on DBF.DictDBF as well as the scan.
        /// </summary>
        private static readonly Mutex mutEvlaVo = new Mutex();

        /// <summary>
        /// Parses the evlavo data file. Checks the directory, find files from EvlaVo
        /// and returns the file contents necessary for TaxView
        /// </summary>
        /// <param name="sVendorFile"></param>
        public string Parse(string sVendorFile, int nSys)
        {
            // The wait has no timeout, so a second caller blocks until the running Parse releases
            // the mutex.
            mutEvlaVo.WaitOne();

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
                // Every hyphen in the base name is removed, so a vendor file "12-345-6.txt" gives
                // the search text "123456".
                string sFileToCheck = Microsoft.VisualBasic.Strings.Replace(Path.GetFileNameWithoutExtension(sVendorFile), "-", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                // With no .dbf files GetUpperBound returns -1 and the loop does not run, so the
                // result is an empty string.
                int Upper = sDBFFiles.GetUpperBound(0);
                for (var i = 0; i <= Upper; i++)
                {
                    try
                    {
                            sTable = Path.GetFileNameWithoutExtension(sDBFFiles[i]);
                            // Mid is 1-based, so tables whose third character is an underscore are
                            // skipped, as is STS_INST in any case or with surrounding spaces.
                            if (sTable.Trim().ToUpper().CompareTo("STS_INST")!= 0 && Microsoft.VisualBasic.Strings.Mid(sTable, 3, 1).CompareTo("_") != 0)
                            {
                                // exclude topic tables
                                if (!sTable.ToUpper().Contains("FORMLIST"))
                                {
                                    DBFTable dt = new DBFTable();

                                    // A table already in the cache is reused as it was first read;
                                    // its file is not read again.
                                    if (DBF.DictDBF.ContainsKey(sDBFFiles[i]) == false)
                                    {
                                        dt.OpenAndRead(sDBFFiles[i]);
                                        DBF.DictDBF.Add(sDBFFiles[i], dt);

                                    }
                                    else
                                    {
                                        dt = DBF.DictDBF[sDBFFiles[i]];
                                    }
                                    
                                    if (!string.IsNullOrEmpty(dt.UniqueIDField))
                                    {
                                        // Substring match: with search text "123456" the filter is
                                        // UniqueIDField like '%123456%', and single quotes are
                                        // doubled so a name like O'Neil stays inside the literal.
                                        var arr = dt.Query(dt.UniqueIDField  + " like '%" + (sFileToCheck ?? string.Empty).Replace("'", "''") + "%'");

                                        if (arr.Count > 0)
                                        {
                                            for (var y = 0; y <= arr.Count - 1; y++)
                                            {
                                                // Rows are numbered from 1 within each table, giving
                                                // headers such as "W2.1" and "W2.2".
                                                mContents.Append(sTable  + "." + (y + 1) + "\r\n");

                                                DataRow r = arr[y];
                                               
                                                for (int x = 0; x <= r.Table.Columns.Count - 1; x++)
                                                {
                                                    if (!string.IsNullOrEmpty(modConstants.GetFieldText(r[x])))
                                                    {
                                                        var sColumn = r.Table.Columns[x].ColumnName;
                                                        var sValue =  modConstants.GetFieldText(r[x]);
                                                        // A TYPE value longer than one character also emits
                                                        // a FORMTYPE line first, so "1040" writes
                                                        // "\tFORMTYPE,1" then "\tTYPE,1040".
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
                      }

                }


                

            } catch (Exception ex) {
               
            }
            // Both catch blocks swallow errors, so this release is reached after a failure too,
            // and any rows appended before it are still returned.
            mutEvlaVo.ReleaseMutex();
            return mContents.ToString();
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


    }

}
