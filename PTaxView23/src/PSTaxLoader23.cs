/*
 * Reads encrypted client return files from a folder and builds PSTaxClient objects from them. Load
 * picks the files by an extension made of the year and a letter for the return system, and calls
 * LoadFromFile on each one. LoadFromFile decrypts to a temp file and parses it to dump text, and
 * GetClientInfo pulls the names and ID from that text's FINFOWKS section. Files that fail to
 * decrypt, that parse to blank text or that throw are left out of the result.
 */
using System.IO;
using System;
using Microsoft.VisualBasic;

namespace PTaxView23
{
    public class PSTaxLoader23
    {
        /// <summary>
        /// Forms the digits of the extension searched for, e.g. "*.23I" for individuals.
        /// </summary>
        private const int Year = 23;

        #region Constructors

        #endregion

        #region public Functions

        /// <summary>
        /// Returns a filled client, or null when Decrypt returns nonzero or the parsed text is
        /// blank. An exception from parsing reaches the caller after the temp file is removed.
        /// </summary>
        public PSTaxClient LoadFromFile(string DFile, Module1.SysType WhichSystem)
        {
            PSTaxClient LoadFromFile;

            LoadFromFile = null;

            string sContents;

            PSTaxClient oClient = new PSTaxClient();

            // A temp file receives the decrypted output and is deleted after parsing, or when
            // decrypting or parsing fails.
            string sTmpFile = Path.GetTempFileName();

            // A zero return from Decrypt is taken as success; any other value skips parsing.
            if (PSDecryptor.psDecrypt.Decrypt(DFile, sTmpFile) == 0)
            {                
                try { sContents = PSDecryptor.psParser2023.ParseToDumpFile(sTmpFile); }
                finally { System.IO.File.Delete(sTmpFile); }

                // Strings.Trim treats a null dump as empty, so a null dump also leads to a null
                // return.
                if (Strings.Len(Strings.Trim(sContents)) > 0)
                {                    
                    switch (WhichSystem)
                    {
                        // GetClientInfo returns values in header order, so indexes 0 to 3 line up
                        // with TFN, TLN, SFN and TSSN. A key that is not found leaves its property
                        // null.
                        case Module1.SysType.Individual:                            
                            string[] sHeader = new[] { "TFN", "TLN", "SFN", "TSSN" };
                            string[] sVals = this.GetClientInfo(sContents, sHeader);

                            oClient.TPFirstName = sVals[0];
                            oClient.LastName = sVals[1];
                            oClient.SPFirstName = sVals[2];
                            oClient.ID = sVals[3];
                            break;

                        // All four business systems read the same NAME and EIN keys; only the
                        // TAXTYPE that ToXML writes later tells them apart.
                        case Module1.SysType.Fiduciary:
                        case Module1.SysType.Partnership:
                        case Module1.SysType.Corporation:
                        case Module1.SysType.SCorporation:                            
                            string[] sBusinessHeader = new[] { "NAME", "EIN" };
                            string[] sBusinessVals = this.GetClientInfo(sContents, sBusinessHeader);

                            oClient.BusinessName = sBusinessVals[0];
                            oClient.ID = sBusinessVals[1];
                            
                            break;
                    }

                    // View keeps the full dump so that ToXML can rebuild every form later, not
                    // just the header fields.
                    oClient.View = sContents;
                    oClient.WhichSystem = WhichSystem;

                    LoadFromFile = oClient;
                }                
            }
            else
            {
                System.IO.File.Delete(sTmpFile);
            }

            return LoadFromFile;
        }

        /// <summary>
        /// Returns an array as long as sHeaderFind, each slot holding the value of the matching key
        /// from the FINFOWKS section, or null where no key matched. For example, the lines
        /// "FINFOWKS.0", "TFN,Ann", "TLN,Lee", "XYZ.0" with the individual header give
        /// {"Ann","Lee",null,null}. It returns null when an exception is caught.
        /// </summary>
        private string[] GetClientInfo(string sContents, string[] sHeaderFind)
        {
            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();

            string[] GetClientInfo = null;
            
            string[] sLines = new string[] { };
            string[] sHeadParts = new string[] { };
            string[] oResponse = new string[] { };
            string sHeadName;
            bool finfo = false;

            try
            {
                sLines = new string[] { };
                oResponse = new string[] { };

                oResponse = new string[Information.UBound(sHeaderFind, 1) + 1];

                sHeadName = string.Empty;
                sHeadParts = new string[] { };

                sLines = Strings.Split(sContents, "\r\n");
                var loopTo = Information.UBound(sLines, 1);
                for (int i = 0; i <= loopTo; i++)
                {
                    if (Strings.Len(Strings.Trim(sLines[i])) > 0)
                    {
                        // Tabs are stripped before the comma test and the key match, so indented
                        // lines compare by their text alone.
                        sLines[i] = sLines[i].Replace("\t", "");

                        if (sLines[i].Contains(","))
                        {
                            // First Check To See If it is a variable

                            if (finfo == true)
                            {
                                // Only the first comma splits key from value, so the value may
                                // hold commas, e.g. "NAME,Smith, Inc" gives "Smith, Inc".
                                string[] segData = Strings.Split(sLines[i], ",", 2, CompareMethod.Binary);

                                for (int j = 0, cnt = Information.UBound(sHeaderFind, 1); j <= cnt; j++)
                                {
                                    if (Strings.UCase(sHeaderFind[j]) == Strings.UCase(Strings.Trim(segData[0])))
                                    {
                                        // A later line with the same key overwrites the earlier
                                        // value. The value is not trimmed, so any leading spaces
                                        // are kept.
                                        oResponse[j] = segData[1];
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The first form line after the section ends the scan, so fields in
                            // later forms never fill the result.
                            if (finfo == true)
                            {
                                break;
                            }

                            // Only the text before the first dot is tested, and Contains allows
                            // other text around FINFOWKS. Comma lines seen before this point are
                            // ignored.
                            sHeadParts = Strings.Split(sLines[i], ".", -1, CompareMethod.Binary);
                            sHeadName = Strings.Trim(Strings.UCase(sHeadParts[0]));
                            if (sHeadName.ToUpper().Trim().Contains("FINFOWKS"))
                            {
                                finfo = true;
                            }
                        }
                    }
                }

                GetClientInfo = oResponse;
                return GetClientInfo;
            }
            catch (Exception ex)
            {
                // The exception is recorded in the VB Err object and cleared from it at once, so
                // the method falls through and returns null.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return GetClientInfo;
        }

        /// <summary>
        /// Path here is the folder string parameter, which hides System.IO.Path inside this method.
        /// A missing folder throws from Directory.GetFiles, outside the per-file catch.
        /// </summary>
        public PSTaxClients Load(string Path, Module1.SysType WhichSystem)
        {
            PSTaxClients Load = new PSTaxClients();

            string strRef;
            // A value outside the enum keeps this default letter, so the search looks for
            // individual files.
            strRef = "I";

            switch (WhichSystem)
            {
                case Module1.SysType.Individual:
                    strRef = "I";
                    break;
                case Module1.SysType.Fiduciary:
                    strRef = "E";
                    break;
                case Module1.SysType.Partnership:
                    strRef = "P";
                    break;
                case Module1.SysType.Corporation:
                    strRef = "C";
                    break;
                case Module1.SysType.SCorporation:
                    strRef = "S";
                    break;
            }

            string TheDir = Path + "\\";
            string[] DataFiles = Directory.GetFiles(TheDir, "*." + Year.ToString() + strRef);

            foreach (string DataFile in DataFiles)
            {
                try
                {
                    // A null from LoadFromFile makes CollectionBase throw ArgumentNullException.
                    // The catch below swallows it like any other failure, so that file is left
                    // out.
                    Load.Add(LoadFromFile(DataFile, WhichSystem));
                }
                catch (Exception ex)
                {
                    // Skip no load
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }

            return Load;
        }
        
        #endregion
    }
}
