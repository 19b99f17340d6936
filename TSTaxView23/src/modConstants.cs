using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TSTaxView23
{
    [StandardModule]
    public sealed class modConstants
    {
        #region Public Variables

        public const string sCurYear = "23";
        public static bool bLog = false;

        /// <summary>
        /// So only one client is open at a time; named, so it is shared by every process
        /// </summary>
        public static Mutex mutTS = new Mutex(false, "TSTaxView23");
        #endregion

        #region Private Variables

        private static bool bFirstTime = false;
        #endregion

        #region Public Structures & Enums

        public enum SysType
        {
            Individual = 0,
            Fiduciary,
            Partnership,
            Corporation,
            SCorporation
        }

        #endregion

        #region Common Utilities

        #region Log Writer
        /// <summary>
        /// The first call in a process deletes and recreates the log; later calls append.
        /// </summary>
        public static void WriteLog(string Message)
        {
            FileStream oStream;
            string Path = My.MyProject.Application.Info.DirectoryPath + "\\Debugts.log";
            if (!bFirstTime)
            {
                bFirstTime = true;
                if (File.Exists(Path))
                    File.Delete(Path);
                oStream = new FileStream(Path, FileMode.CreateNew);
            }
            else
            {
                oStream = new FileStream(Path, FileMode.Append);
            }

            var oWriter = new StreamWriter(oStream);
            oWriter.Write(Conversions.ToString(DateTime.Now) + " " + Message + "\r\n");
            oWriter.Close();
            oStream.Close();
        }

        /// <summary>
        /// Returns the trimmed text of a field, or an empty string for DBNull or any value that
        /// fails to convert.
        /// </summary>
        public static string GetFieldText(object cField)
        {
            string sTemp;

            try
            {
                sTemp = Information.IsDBNull(RuntimeHelpers.GetObjectValue(cField)) ? string.Empty : Strings.Trim(Conversions.ToString(cField));
            }
            catch (Exception)
            {
                sTemp = string.Empty;
            }

            return sTemp;
        }

        #endregion

        #endregion
    }
}
