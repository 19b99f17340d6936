using System;
using System.Linq;
using System.Security.Permissions;
using Microsoft.VisualBasic;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using static TTaxView23.modConstants;

namespace TTaxView23 {
    public class TTaxLoader23 {
        /// <summary>
        /// Builds one client from a single return file. The decrypted text is read twice:
        /// SimpleParse supplies the identity fields and Parse supplies the form data for View.
        /// </summary>
        public TTaxClient LoadFromFile(string DFile, SysType WhichSystem) {
            string sContents;
            string[] xFields;
            var Parser = new TTaxParse();
            var client = new TTaxClient();
            sContents = Parser.SimpleParse(DFile);
            if (Strings.Len(sContents) > 0) {
                switch (WhichSystem) {
                    case SysType.Individual: {
                            // Field numbers are positional: the results come back in this same
                            // order and are assigned to the properties below.
                            xFields = new string[] { "10", "11", "14", "13" };
                            string[] xIndividualInfo = GetClientInfo(sContents, "AABF", xFields);
                            client.TPFirstName = xIndividualInfo[0];
                            client.LastName = xIndividualInfo[1];
                            client.SPFirstName = xIndividualInfo[2];
                            client.ID = xIndividualInfo[3];
                            break;
                        }

                    case SysType.Fiduciary: {
                            xFields = new string[] { "4", "5" };
                            string[] xFiduciaryInfo = GetClientInfo(sContents, "AAAE", xFields);
                            client.BusinessName = xFiduciaryInfo[0];
                            client.ID = xFiduciaryInfo[1];
                            break;
                        }

                    case SysType.Partnership: {
                            xFields = new string[] { "4", "7" };
                            string[] xPartnerShipInfo = GetClientInfo(sContents, "AAAB", xFields);
                            client.BusinessName = xPartnerShipInfo[0];
                            client.ID = xPartnerShipInfo[1];
                            break;
                        }

                    case SysType.Corporation: {
                            xFields = new string[] { "4", "5" };
                            string[] xCorporate = GetClientInfo(sContents, "AAAB", xFields);
                            client.BusinessName = xCorporate[0];
                            client.ID = xCorporate[1];
                            break;
                        }

                    case SysType.SCorporation: {
                            xFields = new string[] { "4", "5" };
                            string[] xCorpInfo = GetClientInfo(sContents, "AAAB", xFields);
                            client.BusinessName = xCorpInfo[0];
                            client.ID = xCorpInfo[1];
                            break;
                        }
                }
            }

            client.View = Parser.Parse(DFile);
            client.WhichSystem = WhichSystem;
            return client;
        }

        /// <summary>
        /// Returns one value per entry of sFields, matched against lines "HEADER.N,FIELD|VALUE". An
        /// unmatched field stays null, and a later matching line overwrites an earlier one. On
        /// error it returns null, which makes the indexing in LoadFromFile throw.
        /// </summary>
        private string[] GetClientInfo(string sContents, string sHeader, string[] sFields) {
            string[] functionReturnValue;
            try {
                int i, j;
                var xReturn = new string[(Information.UBound(sFields, 1) + 1)];
                string[] xLines;
                xLines = Strings.Split(sContents, "\r\n");
                string[] xPiece;
                {
                    for (i = 0; i <= Information.UBound(xLines, 1); i++) {
                        xPiece = Strings.Split(xLines[i], ",", 2);
                        if (Information.UBound(xPiece, 1) >= 1) {
                            // The header is compared without case, but the field number is
                            // compared as given after UCase.
                            if ((Strings.Split(xPiece[0], ".")[0].ToUpper() ?? "") == (sHeader.ToUpper() ?? "") && xPiece[1].Contains(@"|")) {
                                string sField = xPiece[1].Substring(0, xPiece[1].IndexOf(@"|"));
                                for (j = 0; j <= Information.UBound(sFields, 1); j++) {
                                    if ((Strings.UCase(sFields[j]) ?? "") == (sField ?? "")) {
                                        // Everything after the first "|" is the value. The line
                                        // is split at its first comma only, so the value keeps
                                        // its commas.
                                        xReturn[j] = xPiece[1].Substring(checked(xPiece[1].IndexOf(@"|") + 1));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                functionReturnValue = xReturn;
            }
            catch (Exception ex) {
                ProjectData.SetProjectError(ex);
                functionReturnValue = null;
                ProjectData.ClearProjectError();
            }

            return functionReturnValue;
        }

        public TTaxClients Load(string Path, SysType WhichSystem) {
            // A trailing backslash is trimmed before the path is used for the file search.
            if ((Strings.Right(Path, 1) ?? "") == "\\") {
                Path = Strings.Left(Path, checked(Strings.Len(Path) - 1));
            }

            var oClients = new TTaxClients();
            string[] sFiles;
            string sMatch = "I";
            switch (WhichSystem) {
                case SysType.Individual: {
                        sMatch = "I";
                        break;
                    }

                case SysType.Fiduciary: {
                        sMatch = "F";
                        break;
                    }

                case SysType.Partnership: {
                        sMatch = "P";
                        break;
                    }

                case SysType.Corporation: {
                        sMatch = "C";
                        break;
                    }

                case SysType.SCorporation: {
                        sMatch = "S";
                        break;
                    }
            }

            // The file pattern is the year's last digit plus the system letter; for 2023
            // Individual returns that is "3I*.*".
            sFiles = Directory.GetFiles(Path, Strings.Right(sCurYear, 1) + sMatch + "*.*");
            for (int i = 0, loopTo = Information.UBound(sFiles, 1); i <= loopTo; i++) {
                // Leftover decrypted temp files also match the pattern. They are deleted and
                // blanked out so they are not loaded as returns.
                if (sFiles[i].Contains("TMP_UTS")) {
                    modConstants.CleanUpfile(sFiles[i]);
                    sFiles[i] = "";
                }
            }

            foreach (var sFile in sFiles) {
                if (!string.IsNullOrEmpty(sFile)) {
                    oClients.Add(LoadFromFile(sFile, WhichSystem));
                }
            }
            return oClients;
        }
    }
}
