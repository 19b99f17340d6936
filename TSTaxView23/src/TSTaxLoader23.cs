using System;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.CompilerServices;

namespace TSTaxView23
{
    /// <summary>
    /// Builds the client list for one system from a working folder; on a folder-level error it
    /// returns whatever was collected up to that point.
    /// </summary>
    public class TSTaxLoader23
    {
        private bool _Log;
        public TSTaxLoader23() : base()
        {
            Log = false;
        }

        public bool Log
        {
            get
            {
                return _Log;
            }

            set
            {
                _Log = value;
            }
        }

        /// <summary>
        /// Load EvlaVo Data from a working directory into memory.
        /// </summary>
        /// <param name="Path"></param>
        /// <param name="WhichSystem">Specify the system you wish to load, business or individual</param>
        /// <returns></returns>
        public TSTaxClients Load(string Path, modConstants.SysType WhichSystem)
        {
            // Take a directory as input parameter
            // Locate files and read their contents

            TSTaxClients moClients = new TSTaxClients();

            string[] sFieldsToFind;

            string[] clientInfo = new string[0];

            string mWorkingDirectory = Path;
            try
            {


                if ((Microsoft.VisualBasic.Strings.Right(mWorkingDirectory, 1) == @"\"))
                {
                    mWorkingDirectory = Microsoft.VisualBasic.Strings.Left(mWorkingDirectory, Microsoft.VisualBasic.Strings.Len(mWorkingDirectory) - 1);
                }
                // The logging flag is global, so this setting applies to every parser until the
                // next Load.
                modConstants.bLog = Log;

                if (modConstants.bLog)
                    modConstants.WriteLog("Working Directory: " + Path);


                if (WhichSystem == modConstants.SysType.Individual)
                {
                    sFieldsToFind = new string[] { "PRI_FIRST", "PRI_MID", "PRI_LAST", "SEC_FIRST", "PRI_SSN" };

                    // Individual returns are the *.23.IR_ files; each one is parsed separately, so
                    // a file that fails is logged and skipped.
                    string[] sReturnFiles = System.IO.Directory.GetFiles(mWorkingDirectory, "*.23.IR_");

                    int Upper = sReturnFiles.GetUpperBound(0);
                    string sFile;

                    // Simply pass the ZIP files for tax return and the data can be decrypted and loaded

                    TSTaxParse oParser = new TSTaxParse();
                    for (int i = 0; i <= Upper; i++)
                    {
                        TSTaxClient oClient = new TSTaxClient();
                        sFile = sReturnFiles[i];
                            try
                            {
                                if (modConstants.bLog)
                                    modConstants.WriteLog("Working File: " + sFile);

                                oClient.View = oParser.Parse(sFile);

                                if (modConstants.bLog)
                                    modConstants.WriteLog("Parsed: " + sFile);
                            }
                            catch(Exception ex)
                            {
                                modConstants.WriteLog(ex.Message + "LOAD");
                     
                            }

                        if (!string.IsNullOrEmpty(oClient.View))
                        {
                        
                            if (modConstants.bLog)
                                modConstants.WriteLog("Getting details...");


                            // The indexes follow the order of sFieldsToFind: 0 first name, 2 last
                            // name, 3 spouse first name, 4 SSN.
                            clientInfo = GetClientInfo(oClient.View, sFieldsToFind, "CLIENT");
                            oClient.WhichSystem = modConstants.SysType.Individual;
                            oClient.TPFirstName = clientInfo[0];
                            oClient.LastName    = clientInfo[2];
                            oClient.ID          = clientInfo[4];
                            oClient.SPFirstName = clientInfo[3];

                            if (modConstants.bLog)
                                modConstants.WriteLog("Have details..." + oClient.ID + " adding to collection...");

                            moClients.Add(oClient);

                            if (modConstants.bLog)
                                modConstants.WriteLog("Return Count: " + moClients.Count);
                        }
                       
                    }
                }
                else
                {
                    // Every business return type shares the *.C_* pattern; the form number in
                    // BP_TYPE decides which system a return belongs to.
                    string[] sReturnFiles = System.IO.Directory.GetFiles(mWorkingDirectory, "*.C_*");

                    TSTaxParse oParser = new TSTaxParse();
                    for (int i = 0; i <= sReturnFiles.GetUpperBound(0); i++)
                    {
                        TSTaxClient oClient = new TSTaxClient();
                        try
                        {
                            oClient.View = oParser.Parse(sReturnFiles[i]);
                        }
                        catch (Exception ex)
                        {
                            modConstants.WriteLog(ex.Message + "LOAD");
                        }

                        if (!string.IsNullOrEmpty(oClient.View))
                        {
                            sFieldsToFind = new string[] { "BP_TYPE", "COMPANY", "EIN" };
                            clientInfo = GetClientInfo(oClient.View, sFieldsToFind, "CORPS");

                            bool bMatch = false;
                            // The 1120 check compares without upper-casing, while the other forms
                            // are upper-cased first, so "1120s" still matches S corporations; a
                            // missing BP_TYPE upper-cases to an empty string and matches none.
                            if (WhichSystem == modConstants.SysType.Corporation && Operators.CompareString(clientInfo[0], "1120", false) == 0)
                                bMatch = true;
                            else if (WhichSystem == modConstants.SysType.SCorporation && Operators.CompareString(Microsoft.VisualBasic.Strings.UCase(clientInfo[0]), "1120S", false) == 0)
                                bMatch = true;
                            else if (WhichSystem == modConstants.SysType.Partnership && Operators.CompareString(Microsoft.VisualBasic.Strings.UCase(clientInfo[0]), "1065", false) == 0)
                                bMatch = true;
                            else if (WhichSystem == modConstants.SysType.Fiduciary && Operators.CompareString(Microsoft.VisualBasic.Strings.UCase(clientInfo[0]), "1041", false) == 0)
                                bMatch = true;

                            if (bMatch)
                            {
                                oClient.BusinessName = clientInfo[1];
                                oClient.ID           = clientInfo[2];
                                oClient.WhichSystem  = WhichSystem;
                                moClients.Add(oClient);
                            }
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                if(modConstants.bLog)
                    modConstants.WriteLog("TSTaxLoader.LOAD>>>>>" + ex.Message);
            }

            return moClients;

        }

        /// <summary>
        /// Scans the dump for the section whose header before the dot equals MainHeaderToFind and
        /// returns, in sHeaderFind order, the text after the first comma of each matching field;
        /// fields not found stay null, and a later match overwrites an earlier one.
        /// </summary>
        private string[] GetClientInfo(string sContents,string[] sHeaderFind, string MainHeaderToFind)
        {

            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();



            string[] retInfos = default;
            try
            {

                string[] vRows = new string[0];

                int i;
                string[] arrValues = new string[0];
                arrValues = new string[sHeaderFind.GetUpperBound(0) + 1];
                int j;
                string[] arrCols = new string[0];
                string mainHeader = string.Empty;

                vRows = Microsoft.VisualBasic.Strings.Split(sContents, "\r\n", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                for (i = 0; i <= vRows.GetUpperBound(0); i++)
                {
                    if (Microsoft.VisualBasic.Strings.Len(Microsoft.VisualBasic.Strings.Trim(vRows[i])) > 0)
                    {
                        // Header lines contain a dot and no comma, for example "CLIENT.1"; any
                        // other line is a field line of the current section.
                        if (Microsoft.VisualBasic.Strings.InStr(1, vRows[i], ".", Microsoft.VisualBasic.CompareMethod.Binary) > 0 && !vRows[i].Contains(","))
                        {

                            arrCols = Microsoft.VisualBasic.Strings.Split(vRows[i], ".", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                            mainHeader = Microsoft.VisualBasic.Strings.Trim(Microsoft.VisualBasic.Strings.UCase(arrCols[0]));
                        }
                        else if ((Operators.CompareString(Microsoft.VisualBasic.Strings.UCase(Microsoft.VisualBasic.Strings.Trim(mainHeader)), MainHeaderToFind, false) == 0))
                        {
                            vRows[i] = vRows[i].Replace("\t", "");
                            // Only the first comma ends the name, so a value such as "SMITH, JONES"
                            // stays whole.
                            arrCols = Microsoft.VisualBasic.Strings.Split(vRows[i], ",", 2, Microsoft.VisualBasic.CompareMethod.Binary);
                            for (j = 0; j <= sHeaderFind.GetUpperBound(0); j++)
                            {
                                if ((Operators.CompareString(Microsoft.VisualBasic.Strings.UCase(sHeaderFind[j] ), Microsoft.VisualBasic.Strings.UCase(Microsoft.VisualBasic.Strings.Trim(arrCols[0].Replace("\t",""))), false) == 0) && arrCols.GetUpperBound(0) >= 1)
                                {
                                    arrValues[j] = arrCols[1];
                                }
                            }
                        }
                    }
                }


                retInfos = arrValues;
             
             }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            // On an exception the result is null, so callers indexing into it will throw.
            return retInfos;
        }
    }

}
