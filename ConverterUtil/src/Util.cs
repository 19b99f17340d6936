/*
 * Provides the shared static helpers for a program that reads and rewrites tax-return data. The
 * helpers cover product lookups, finding install folders on disk, AES string encryption, raw byte
 * and string encodings of numeric values, Excel serial dates, and building, saving and sorting
 * XML. It also holds a formula dispatcher (Compute), a country-name-to-code table, taxpayer ID
 * format checks, and arithmetic on numeric strings. The folder finders run as a ladder: system
 * drive root, then Program Files, then every drive root, then a full recursive scan, and they
 * return the first folder that holds the expected executable. All members are static and share
 * only the debugUtil flag and the Log logger, so nothing needs to be set up before any call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

using log4net;

using Microsoft.Win32;

namespace ConverterUtil
{
    /// <summary>
    /// No instance state exists; apart from Log and debugUtil, the only shared data is the
    /// read-only tax-year and mapping values, so any method can be called in any order.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Gates most of the detailed trace logging in this class; nothing in the class assigns it,
        /// so those traces stay off unless this initializer is changed.
        /// </summary>
        private static bool debugUtil = false;

        /// <summary>
        /// Every message goes to the log4net logger named "Converter"; a few messages, such as the
        /// network-drive skip and several Compute traces, are written whether or not debugUtil is
        /// set.
        /// </summary>
        private static ILog Log = LogManager.GetLogger("Converter");

        public static readonly decimal MILE_RATE_BUSINESS = 0.50M;

        public static readonly decimal MILE_RATE_MED_MOVE = 0.50M;

        public static readonly decimal SPC_DEPR_LTDVEHICLEMAX = 20200;

        /// <summary>
        /// This and the two short year forms below all come from the const ITAX_YEAR; a const is
        /// fixed at compile time, so these initializers see its value even though it is declared
        /// further down.
        /// </summary>
        public static readonly string TAX_YEAR = ITAX_YEAR.ToString();

        /// <summary>
        /// Right is applied to the year text to keep its trailing characters, which
        /// PromptUserForProductInstallFolder and FindTaxWiseLocation append to fixed folder names.
        /// </summary>
        public static readonly string TAX_YEAR_YY = $"{ITAX_YEAR}".Right(2);

        public static readonly string TAX_YEAR_Y = $"{ITAX_YEAR}".Right(1);

        /// <summary>
        /// Prefix shared by attribute names built from it, such as MAPPED_ATTRIB just below.
        /// </summary>
        public static readonly string _ATTRIB_PREFIX = "_pei";

        /// <summary>
        /// Static readonly initializers run in textual order, so _ATTRIB_PREFIX must stay above
        /// this line; if it were moved below, it would still be null here and interpolation would
        /// give just "_mapped".
        /// </summary>
        public static readonly string MAPPED_ATTRIB = $"{_ATTRIB_PREFIX}_mapped";

        public const int ITAX_YEAR = 2023;

        /// <summary>
        /// FindXlinkLocation accepts a candidate folder only when this file exists directly inside
        /// it.
        /// </summary>
        public const string XlinkExe = "xlink32.exe";

        public const string DO_NOT_MAP = "DO_NOT_MAP";

        /// <summary>
        /// Cloned and combined with AesPwd by XOR in both the encrypt and decrypt methods to form
        /// the AES key; changing either array changes the key, and text encrypted earlier then no
        /// longer decrypts.
        /// </summary>
        private static Byte[] AesSalt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// XORed into the cloned salt one byte at a time at index i % 16, so a longer array would
        /// fold extra bytes back onto the same 16 key positions.
        /// </summary>
        private static Byte[] AesPwd = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                         0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };


        /// <summary>
        /// Lets other classes check the same flag that gates this class's trace logging.
        /// </summary>
        public static bool isDebug()
        {
            return debugUtil;
        }


        /// <summary>
        /// Builds the display list of products from the Products enum, turning underscores into
        /// spaces so the names can appear in a UI; GetProductbyName reverses the mapping.
        /// </summary>
        public static List<string> GetProductNames()
        {
            var result = new List<string>();

            // Enum.GetValues yields every defined value; values of zero or below are left out of
            // the list.
            foreach (int productID in Enum.GetValues(typeof(Products)))
            {
                if (productID > 0)
                {
                    // An enum name such as "A_B" becomes "A B"; GetProductbyName turns the space
                    // back into an underscore to parse it.
                    result.Add(((Products)productID).ToString().Replace("_", " "));
                }
            }

            // Sorted alphabetically with the default string comparer, so the order no longer
            // follows the enum values.
            result.Sort();
            return result;
        }


        /// <summary>
        /// Maps a display name from GetProductNames back to its enum value; any failure becomes
        /// Products.Unspecified instead of an exception.
        /// </summary>
        public static Products GetProductbyName(string name)
        {
            try
            {
                // Enum.Parse here is case-sensitive and also accepts numeric text, so "3" yields
                // the value 3 whether or not it is defined; a null name fails inside Replace and
                // also ends up in the catch.
                return (Products)Enum.Parse(typeof(Products), name.Replace(" ", "_"));
            }
            catch
            {
                return Products.Unspecified;
            }
        }


        /// <summary>
        /// Classifies a product by the size of its enum value: Unspecified gives None, a magnitude
        /// under 100 gives Individual, and anything else gives Business. For example, 5 and -5 are
        /// both Individual and 100 is Business. Unspecified is tested first, so it never counts as
        /// Individual whatever its value.
        /// </summary>
        public static ProductTypes ProductType(Products product)
        {
            if (product == Products.Unspecified)
            {
                return ProductTypes.None;
            }
            else if (Math.Abs((int)product) < 100)
            {
                return ProductTypes.Individual;
            }
            else
            {
                return ProductTypes.Business;
            }
        }


        public static bool IsBusiness(Products product)
        {
            // Uses a bitwise AND rather than equality, so the test still holds if ProductType ever
            // returns a value that combines Business with other flags.
            return (ProductType(product) & ProductTypes.Business) > 0;
        }


        public static bool IsIndividual(Products product)
        {
            return (ProductType(product) & ProductTypes.Individual) > 0;
        }


        /// <summary>
        /// The "00" format pads the number to at least two digits, so this always yields "xlink24";
        /// FindXlinkLocation searches for this exact name.
        /// </summary>
        public static string XlinkFolder
        {
            get
            {
                return $"xlink{24:00}";
            }
        }


        /// <summary>
        /// Detects a product's install folder by fixed folder names at the system drive root (or
        /// through the registry for the branch that calls FindTaxWiseLocation), then shows a folder
        /// dialog if asked to or if detection failed. The result is the chosen path, or null if the
        /// user cancels.
        /// </summary>
        public static string PromptUserForProductInstallFolder(Products product, bool Prompt = true)
        {
            string folder = null;

            // Products without a case here leave folder null, so the dialog below is always shown
            // for them, even when Prompt is false.
            switch (product)
            {
                case Products.Drake:
                case Products.Drake_Business:
                    folder = FindFolderAtSystemDriveRoot($"DRAKE{TAX_YEAR_YY}");
                    break;

                case Products.ProSeries:
                case Products.ProSeries_Business:
                    folder = FindFolderAtSystemDriveRoot($"ProWin{TAX_YEAR_YY}");
                    break;

                case Products.EvlaVo:
                case Products.EvlaVo_Business:
                    // Three candidate paths are tried in order and the first one that exists wins;
                    // the verbatim strings keep the backslash as a path separator between the
                    // folder and the year-based subfolder.
                    folder = FindFolderAtSystemDriveRoot($@"EvlaVo\{TAX_YEAR}Net");

                    if (folder == null)
                    {
                        folder = FindFolderAtSystemDriveRoot($@"EvlaVo\{TAX_YEAR}");
                    }

                    if (folder == null)
                    {
                        folder = FindFolderAtSystemDriveRoot($@"TaxProgram\{TAX_YEAR}Net");
                    }
                    break;

                case Products.TaxWise:
                case Products.TaxWise_Business:
                    folder = FindTaxWiseLocation();
                    break;
            }


            // When Prompt is true, the dialog is shown even if a folder was found, with that
            // folder preselected; when Prompt is false, the dialog appears only if detection came
            // up empty.
            if (Prompt || string.IsNullOrEmpty(folder))
            {
                var dialog = new FolderBrowserDialog();
                // product.ToString() gives the raw enum name, so multi-word products show with
                // underscores in this caption.
                dialog.Description = string.Format("Select your {0} installation folder:", product.ToString());
                dialog.ShowNewFolderButton = false;

                if (folder != null)
                {
                    dialog.SelectedPath = folder;
                }

                // Cancelling returns null even when a folder had been detected, so callers must
                // treat null as "no folder chosen".
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    return dialog.SelectedPath;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return folder;
            }
        }


        /// <summary>
        /// Looks for the install folder in the registry first, under a key path built from
        /// ITAX_YEAR, and falls back to a year-named folder at the system drive root; it returns
        /// null if both fail.
        /// </summary>
        public static string FindTaxWiseLocation()
        {
            // The doubled braces in the interpolated key path produce single literal braces; a
            // missing key or value, or a non-string value, makes RegistryRead return null, and the
            // code then moves on to the drive-root search.
            try
            {
                // look in the registry...
                string folder = RegistryRead(Registry.LocalMachine, $@"\SOFTWARE\Taxwise\{ITAX_YEAR}\{{ 0D542328-D9A9-4FAC-BE00-CD9CBC80B588}}", "InstallDir");
                if (!string.IsNullOrEmpty(folder))
                {
                    return folder;
                }
            }
            catch
            {
                // eat this exception
            }

            // The fallback name uses TAX_YEAR_YY, so it changes when ITAX_YEAR changes.
            return FindFolderAtSystemDriveRoot($"UTS{TAX_YEAR_YY}");
        }


        /// <summary>
        /// Searches for the XlinkFolder directory in four steps, cheapest first, and accepts a
        /// folder only if XlinkExe exists inside it: the system drive root, Program Files (plain
        /// and " (x86)"), every drive root, and finally a full recursive scan of the local drives.
        /// The first match wins; null means nothing was found.
        /// </summary>
        public static string FindXlinkLocation()
        {
            if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation searching system drive root for folder '{0}'", XlinkFolder); }

            // first look at the OS root drive
            string folder = FindFolderAtSystemDriveRoot(XlinkFolder);
            // The null check must come first, because Path.Combine throws on a null argument.
            if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, XlinkExe)))
            {
                if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation returning '{0}'", folder); }
                return folder;
            }

            if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation searching program files for folder '{0}'", XlinkFolder); }

            // now look in Program Files and Program Files (x86)
            folder = FindProgramFilesFolder(XlinkFolder);
            // Same acceptance test as the first step: the directory exists and holds the
            // executable.
            if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, XlinkExe)))
            {
                if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation returning '{0}'", folder); }
                return folder;
            }

            if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation searching all drive roots for folder '{0}'...", XlinkFolder); }

            // now look in every drive root folder...
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Each drive name is a root such as "D:\", so this gives "D:\xlink24"; the system
                // drive is checked again here, which does no harm.
                folder = Path.Combine(drive.Name, XlinkFolder);

                if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation searching for folder '{0}'", folder); }

                // Directory.Exists also returns false for drives that are not ready, so removable
                // drives without media are skipped without an exception.
                if (Directory.Exists(folder) && File.Exists(Path.Combine(folder, XlinkExe)))
                {
                    if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation returning '{0}'", folder); }
                    return folder;
                }
            }

            if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation doing a global search for folder '{0}'", XlinkFolder); }

            // wow, not found so far, just do a deep dive through every drive looking...
            foreach (string checkFolder in FindFoldersAnywhere(XlinkFolder))
            {
                // FindFoldersAnywhere finishes scanning every non-network drive before this loop
                // starts, so this step can take a long time; its list comes in drive order,
                // parents before children, and can include subfolders of a match.
                folder = checkFolder;

                if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation searching in folder '{0}'", folder); }

                if (File.Exists(Path.Combine(folder, XlinkExe)))
                {
                    if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation returning '{0}'", folder); }
                    return folder;
                }
            }

            // nothing
            if (debugUtil) { Log.DebugFormat("Util.FindXlinkLocation returning <null>"); }
            // Reached only when all four steps fail; callers must handle the null.
            return null;
        }


        /// <summary>
        /// Appends productFolder to the root of the drive holding the Windows system folder and
        /// returns that path only if it exists; any exception, and a missing folder, both give
        /// null.
        /// </summary>
        public static string FindFolderAtSystemDriveRoot(string productFolder)
        {
            if (debugUtil) { Log.DebugFormat("Util.FindFolderAtSystemDriveRoot searching for folder '{0}'", productFolder); }

            try
            {
                // For a system folder of "C:\Windows\system32", GetPathRoot gives "C:\" with its
                // trailing separator, which is why plain concatenation makes a valid path such as
                // "C:\xlink24".
                string folder = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) + productFolder;
                if (Directory.Exists(folder))
                {
                    if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') returning '{2}'", nameof(Util.FindFolderAtSystemDriveRoot), productFolder, folder); }
                    return folder;
                }
            }
            catch
            {
                // well, that didn't work
            }

            if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') returning <null>", nameof(Util.FindFolderAtSystemDriveRoot), productFolder); }
            return null;
        }


        /// <summary>
        /// Checks productFolder under the Program Files path and then under the same path with "
        /// (x86)" appended; it returns the first that exists, or null.
        /// </summary>
        public static string FindProgramFilesFolder(string productFolder)
        {
            if (debugUtil) { Log.DebugFormat("Util.FindProgramFilesFolder searching for folder '{0}'", productFolder); }

            try
            {
                // The separator is added by hand because GetFolderPath returns the folder without
                // a trailing backslash.
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\" + productFolder;
                if (Directory.Exists(folder))
                {
                    if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') returning '{2}'", nameof(FindProgramFilesFolder), productFolder, folder); }
                    return folder;
                }

                // The second candidate is formed by appending " (x86)" to the text of the same
                // Program Files path, not by asking for a different special folder.
                folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)\\" + productFolder;
                if (Directory.Exists(folder))
                {
                    if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') returning '{2}'", nameof(FindProgramFilesFolder), productFolder, folder); }
                    return folder;
                }
            }
            catch
            {
                // well, that didn't work
            }

            if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') returning <null>", nameof(FindProgramFilesFolder), productFolder); }
            return null;
        }


        /// <summary>
        /// Convenience overload that leaves network drives out of the scan.
        /// </summary>
        public static List<string> FindFoldersAnywhere(string folder)
        {
            return FindFoldersAnywhere(folder, false);
        }


        /// <summary>
        /// Collects every folder, on every drive, whose full path contains folder, by calling
        /// FindSubFolder on each drive root. Network drives are included only when tryNetwork is
        /// true. Errors are handled per drive, so one failing drive doesn't stop the rest, and the
        /// list may be empty.
        /// </summary>
        public static List<string> FindFoldersAnywhere(string folder, bool tryNetwork)
        {
            List<string> folderList = new List<string>();

            if (debugUtil) { Log.DebugFormat("Util.{0} searching for folder '{1}'", nameof(Util.FindFoldersAnywhere), folder); }

            foreach (var drive in DriveInfo.GetDrives())
            {
                // Network drives are skipped by default because a recursive scan over them can be
                // very slow.
                if (!tryNetwork && drive.DriveType == DriveType.Network)
                {
                    // This message is logged even when debugUtil is off.
                    Log.DebugFormat("Util.{0}('{1}'):  skipping network drive '{2}'", nameof(Util.FindFoldersAnywhere), folder, drive.Name);
                    continue;
                }

                if (debugUtil) { Log.DebugFormat("Util.{0}('{1}'):  processing drive '{2}'", nameof(Util.FindFoldersAnywhere), folder, drive.Name); }

                try
                {
                    // FindSubFolder builds its whole list before this loop runs, so an exception
                    // from the drive root itself adds nothing from that drive.
                    foreach (var foundFolder in FindSubFolder(drive.RootDirectory, folder))
                    {
                        if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') adding folder '{2}'", nameof(Util.FindFoldersAnywhere), folder, foundFolder); }
                        folderList.Add(foundFolder);
                    }
                }
                catch (IOException)
                {
                    // device ready errors, eat these!
                }
                catch (UnauthorizedAccessException)
                {
                    // access denied error, eat 'em!  We're power users, gimmie me $$$!
                }
                catch (Exception ex)
                {
                    if (debugUtil) { Log.DebugFormat("Util.{0}('{1}'):  {2} processing drive '{3}':  {4}", nameof(Util.FindFoldersAnywhere), folder, ex.GetType().Name, drive.Name, ex.Message); }
                    continue;
                }
            }

            if (debugUtil)
            {
                Log.DebugFormat("Util.{0}('{1}') returning {2} folders.", nameof(Util.FindFoldersAnywhere), folder, folderList.Count);
            }

            return folderList;
        }


        /// <summary>
        /// Recursively walks every subdirectory below dir, depth-first, and returns the full path
        /// of each one whose path contains folder, with a parent listed before its children. The
        /// root dir itself is never tested.
        /// </summary>
        public static List<string> FindSubFolder(DirectoryInfo dir, string folder)
        {
            var folderList = new List<string>();

            // This call is outside any try, so an unreadable or unready directory passed in here
            // throws to the caller; FindFoldersAnywhere catches that for drive roots.
            DirectoryInfo[] subDirs = dir.GetDirectories();
            if (subDirs.Length > 0)
            {
                foreach (DirectoryInfo subDirInfo in subDirs)
                {
                    try
                    {
                        // The match is an ordinal, case-sensitive substring test on the full path,
                        // so searching "xlink24" matches "C:\xlink24", every folder beneath it
                        // such as "C:\xlink24\bin", and also names like "C:\old_xlink24x".
                        if (subDirInfo.FullName.Contains(folder))
                        {
                            if (debugUtil) { Log.DebugFormat("Util.{0}('{1}') adding folder '{2}'", nameof(Util.FindSubFolder), folder, subDirInfo.FullName); }
                            folderList.Add(subDirInfo.FullName);
                        }

                        // The recursion runs inside the try, so a subtree that can't be read loses
                        // only its own results; the match on subDirInfo itself was already added
                        // above and stays in the list.
                        foreach (var subFolder in FindSubFolder(subDirInfo, folder))
                        {
                            folderList.Add(subFolder);
                        }
                    }
                    catch (IOException)
                    {
                        // device ready errors, eat these!
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // access denied error, eat 'em!  We're power users, gimmie me $$$!
                    }
                    catch (Exception ex)
                    {
                        if (debugUtil) { Log.DebugFormat("Util.{0}('{1}, {2}'):  {3} processing subdirectory '{4}':  {5}", nameof(Util.FindSubFolder), dir.FullName, folder, ex.GetType().Name, subDirInfo.FullName, ex.Message); }
                        continue;
                    }
                }
            }

            return folderList;
        }


        /// <summary>
        /// Returns the file's length in bytes, or 0 when the file is missing, the name is invalid,
        /// or any error occurs, so a 0 doesn't tell an empty file apart from a missing one.
        /// </summary>
        public static long GetFileSize(string name)
        {
            try
            {
                if (File.Exists(name))
                {
                    FileInfo fileInfo = new FileInfo(name);
                    if (fileInfo != null)
                    {
                        return fileInfo.Length;
                    }
                }
            }
            catch
            {
                // eat it
            }

            return 0;
        }


        /// <summary>
        /// Reads a value from the named subkey under registryKey and returns it as a string; a
        /// missing subkey, a missing value, a non-string value (the cast throws and is caught) or
        /// any other failure gives null.
        /// </summary>
        public static string RegistryRead(RegistryKey registryKey, string keyPath, string keyName)
        {
            try
            {
                // The using block closes the opened subkey handle even when the value read or the
                // cast throws.
                using (RegistryKey key = registryKey.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        return (string)key.GetValue(keyName);
                    }
                }
            }
            catch (Exception)
            {
                // eat it
            }

            return null;
        }


        /// <summary>
        /// Encrypts the text with AES and returns it as Base64; DecryptStringFromBase64_Aes
        /// reverses it only because both methods build the key the same way. Null or empty input
        /// throws ArgumentNullException.
        /// </summary>
        public static string EncryptStringToBase64_Aes(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException("plainText");
            }

            // hide it
            byte[] key = (Byte[])AesSalt.Clone();
            // With 16-byte arrays, each key position is XORed exactly once; the key length comes
            // from the AesSalt clone.
            for (Int32 i = 0; i < AesPwd.Length; i++)
            {
                key[i % 16] ^= AesPwd[i];
            }

            byte[] encrypted;

            using (Aes aesAlg = Aes.Create())
            {
                // ECB mode uses no IV, so the output depends only on the key and the text, and
                // decryption needs nothing stored beyond the Base64 string; the same text always
                // produces the same Base64.
                aesAlg.Mode = CipherMode.ECB;
                aesAlg.Padding = PaddingMode.PKCS7;
                // A 16-byte key selects AES-128; a key array of any length other than 16, 24 or 32
                // bytes would be rejected when assigned.
                aesAlg.Key = key;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor();

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // StreamWriter's default encoding here is UTF-8 without a byte-order mark,
                        // which the StreamReader in the decrypt method reads back.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // This must come after the writer's using block closes: disposing the
                        // writer flushes it and closes the CryptoStream, which writes the final
                        // padded block, and ToArray still works on a closed MemoryStream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return Convert.ToBase64String(encrypted);
        }


        /// <summary>
        /// Reverses EncryptStringToBase64_Aes using the same key derivation, mode and padding.
        /// Invalid Base64 throws FormatException, and ciphertext made with another key or a damaged
        /// string normally fails the padding check with a CryptographicException; neither is caught
        /// here.
        /// </summary>
        public static string DecryptStringFromBase64_Aes(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                throw new ArgumentNullException("base64");
            }

            // hide it
            byte[] key = (Byte[])AesSalt.Clone();
            for (Int32 i = 0; i < AesPwd.Length; i++)
            {
                key[i % 16] ^= AesPwd[i];
            }

            // Decoding happens before the AES object is created, so a bad Base64 string fails
            // early.
            byte[] encrypted = Convert.FromBase64String(base64);

            string plainText = null;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Mode = CipherMode.ECB;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.Key = key;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor();

                using (MemoryStream msDecrypt = new MemoryStream(encrypted))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // ReadToEnd pulls everything through the CryptoStream, which removes
                            // the PKCS7 padding at the end of the data.
                            plainText = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plainText;
        }


        /// <summary>
        /// All the string forms in this class go through BinaryEncoding, and the length checks in
        /// the StringToX methods tie the string length to the byte count of the target type.
        /// </summary>
        public static byte[] StrToByteArray(String str)
        {
            return new BinaryEncoding().GetBytes(str);
        }

        /// <summary>
        /// Inverse of StrToByteArray; the ...ToByteString methods use it to turn raw bytes into a
        /// string.
        /// </summary>
        public static String ByteArrayToString(byte[] arr)
        {
            return new BinaryEncoding().GetString(arr);
        }

        /// <summary>
        /// Chains the two conversions: the string goes through StrToByteArray, then each byte is
        /// written as two uppercase hex digits.
        /// </summary>
        public static String StringToHexString(String str)
        {
            return ByteArrayToHexString(StrToByteArray(str));
        }

        /// <summary>
        /// Turns pairs of hex digits into bytes, for example "0AFF" into {0x0A, 0xFF}; null throws
        /// ArgumentNullException and an odd length throws ArgumentOutOfRangeException before any
        /// parsing.
        /// </summary>
        public static byte[] HexStringToByteArray(String hexString)
        {
            if (hexString == null)
            {
                throw new ArgumentNullException("hexString");
            }
            // Testing the low bit is an even/odd check, needed because each byte takes exactly two
            // characters.
            if ((hexString.Length & 1) != 0)
            {
                throw new ArgumentOutOfRangeException("hexString", hexString, "hexString must contain an even number of characters.");
            }

            byte[] bytes = new byte[hexString.Length / 2];

            for (int index = 0; index < hexString.Length; index += 2)
            {
                // A pair that isn't valid hex, such as "G1", makes byte.Parse throw
                // FormatException.
                bytes[index / 2] = byte.Parse(
                    hexString.Substring(index, 2),
                    System.Globalization.NumberStyles.HexNumber);
            }

            return bytes;
        }

        /// <summary>
        /// Inverse of HexStringToByteArray: {0x0A, 0xFF} becomes "0AFF", always two uppercase
        /// digits per byte, and an empty array gives "".
        /// </summary>
        public static String ByteArrayToHexString(byte[] byteArray)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(byteArray.Length * 2);

            foreach (byte b in byteArray)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Dispatches on the runtime type of value; a null value throws NullReferenceException at
        /// GetType.
        /// </summary>
        public static byte[] TypeToByteArray(Object value)
        {
            return TypeToByteArray(value, value.GetType());
        }

        /// <summary>
        /// Picks the converter by exact type match, then unboxes value to that type; if value's
        /// real type differs from the type passed in, the unboxing cast throws
        /// InvalidCastException, and unlisted types throw ArgumentException.
        /// </summary>
        public static byte[] TypeToByteArray(Object value, Type type)
        {
            if (type == typeof(System.Int32)) return IntToByteArray((int)value);
            if (type == typeof(System.Int64)) return LongToByteArray((long)value);
            if (type == typeof(System.Single)) return FloatToByteArray((float)value);
            if (type == typeof(System.Double)) return DoubleToByteArray((double)value);
            if (type == typeof(System.Decimal)) return DecimalToByteArray((Decimal)value);
            if (type == typeof(Currency)) return CurrencyToByteArray((Currency)value);
            throw new ArgumentException("Cannot convert type {0} to byte array", type.Name);
        }

        /// <summary>
        /// Reverse dispatch: the type argument alone decides how the bytes are read, so the array
        /// must have been produced for that same type.
        /// </summary>
        public static Object ByteArrayToType(byte[] arr, Type type)
        {
            if (type == typeof(System.Int32)) return ByteArrayToInt(arr);
            if (type == typeof(System.Int64)) return ByteArrayToLong(arr);
            if (type == typeof(System.Single)) return ByteArrayToFloat(arr);
            if (type == typeof(System.Double)) return ByteArrayToDouble(arr);
            if (type == typeof(System.Decimal)) return ByteArrayToDecimal(arr);
            if (type == typeof(Currency)) return ByteArrayToCurrency(arr);
            throw new ArgumentException("Cannot convert byte array to type {0}.", type.Name);
        }

        /// <summary>
        /// Same runtime-type dispatch as the single-argument TypeToByteArray, but it produces the
        /// string form.
        /// </summary>
        public static String TypeToByteString(Object value)
        {
            return TypeToByteString(value, value.GetType());
        }

        public static String TypeToByteString(Object value, Type type)
        {
            if (type == typeof(System.Int32)) return IntToByteString((int)value);
            if (type == typeof(System.Int64)) return LongToByteString((long)value);
            if (type == typeof(System.Single)) return FloatToByteString((float)value);
            if (type == typeof(System.Double)) return DoubleToByteString((double)value);
            if (type == typeof(System.Decimal)) return DecimalToByteString((Decimal)value);
            if (type == typeof(Currency)) return CurrencyToByteString((Currency)value);
            throw new ArgumentException("Cannot convert type {0} to byte string", type.Name);
        }

        /// <summary>
        /// Parses the raw string forms back to values; unlike the byte-array dispatchers it also
        /// handles Byte and Char. Each target checks the string length it needs.
        /// </summary>
        public static Object StringToType(String str, Type type)
        {
            if (type == typeof(System.Byte)) return StringToByte(str);
            if (type == typeof(System.Char)) return StringToChar(str);
            if (type == typeof(System.Int32)) return StringToInt(str);
            if (type == typeof(System.Int64)) return StringToLong(str);
            if (type == typeof(System.Single)) return StringToFloat(str);
            if (type == typeof(System.Double)) return StringToDouble(str);
            if (type == typeof(System.Decimal)) return StringToDecimal(str);
            if (type == typeof(Currency)) return StringToCurrency(str);
            throw new ArgumentException("Cannot convert string to type {0}", type.Name);
        }

        /// <summary>
        /// Produces a one-element array holding value.
        /// </summary>
        public unsafe static byte[] ByteToByteArray(byte value)
        {
            byte[] result = new byte[1];
            byte* vPtr = &value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Returns the first element; an empty array throws IndexOutOfRangeException at
        /// &amp;arr[0].
        /// </summary>
        public unsafe static byte ByteArrayToByte(byte[] arr)
        {
            byte result;

            fixed (byte* ptr = &arr[0])
            {
                result = *ptr;
            }

            return result;
        }


        public static string ByteToByteString(byte value)
        {
            return ByteArrayToString(ByteToByteArray(value));
        }


        /// <summary>
        /// Requires exactly one character, matching the single byte a byte needs.
        /// </summary>
        public static byte StringToByte(string str)
        {
            if (str.Length != 1) throw new ArgumentException("Cannot convert {0} character string to byte.  Not a standard length.".Formats(str.Length));
            return ByteArrayToByte(StrToByteArray(str));
        }


        /// <summary>
        /// Copies the two bytes of the char's UTF-16 code unit in the machine's memory order; on
        /// little-endian hardware 'A' (0x0041) gives {0x41, 0x00}.
        /// </summary>
        public unsafe static byte[] CharToByteArray(char value)
        {
            byte[] result = new byte[2];
            byte* vPtr = (byte*)&value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Reads the first two bytes as a char in machine order; at least two bytes are required,
        /// and an empty array throws at &amp;arr[0].
        /// </summary>
        public unsafe static char ByteArrayToChar(byte[] arr)
        {
            char result;

            fixed (byte* ptr = &arr[0])
            {
                result = *(char*)ptr;
            }

            return result;
        }


        public static string CharToByteString(char value)
        {
            return ByteArrayToString(CharToByteArray(value));
        }


        /// <summary>
        /// sizeof(char) is 2, so a char's string form must be exactly two characters long, one per
        /// byte.
        /// </summary>
        public static char StringToChar(string str)
        {
            if (str.Length != sizeof(char)) throw new ArgumentException("Cannot convert {0} character string to char.  Not a standard length.".Formats(str.Length));
            return ByteArrayToChar(StrToByteArray(str));
        }


        /// <summary>
        /// Copies the int's four bytes in the machine's memory order; on little-endian hardware 1
        /// gives {1, 0, 0, 0} and -1 gives {0xFF, 0xFF, 0xFF, 0xFF}.
        /// </summary>
        public unsafe static byte[] IntToByteArray(int value)
        {
            byte[] result = new byte[4];
            byte* vPtr = (byte*)&value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Reads the first four bytes as an int in machine order; the array must hold at least four
        /// bytes, extra bytes are ignored, and an empty array throws at &amp;arr[0].
        /// </summary>
        public unsafe static int ByteArrayToInt(byte[] arr)
        {
            int result;

            fixed (byte* ptr = &arr[0])
            {
                result = *(int*)ptr;
            }

            return result;
        }


        public static string IntToByteString(int value)
        {
            return ByteArrayToString(IntToByteArray(value));
        }


        /// <summary>
        /// The length must equal sizeof(int), that is 4, because each character stands for one
        /// byte.
        /// </summary>
        public static int StringToInt(string str)
        {
            if (str.Length != sizeof(int)) throw new ArgumentException("Cannot convert {0} character string to int.  Not a standard length.".Formats(str.Length));
            return ByteArrayToInt(StrToByteArray(str));
        }


        /// <summary>
        /// Eight-byte version of IntToByteArray; on little-endian hardware 1L gives 01 followed by
        /// seven zero bytes.
        /// </summary>
        public unsafe static byte[] LongToByteArray(Int64 value)
        {
            byte[] result = new byte[8];
            byte* vPtr = (byte*)&value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Reads the first eight bytes in machine order; at least eight are required.
        /// ByteArrayToCurrency depends on this read.
        /// </summary>
        public unsafe static Int64 ByteArrayToLong(byte[] arr)
        {
            Int64 result;

            fixed (byte* ptr = &arr[0])
            {
                result = *(Int64*)ptr;
            }

            return result;
        }


        public static string LongToByteString(Int64 value)
        {
            return ByteArrayToString(LongToByteArray(value));
        }


        /// <summary>
        /// The length must be 8, one character per byte of the long.
        /// </summary>
        public static Int64 StringToLong(string str)
        {
            if (str.Length != sizeof(Int64)) throw new ArgumentException("Cannot convert {0} character string to long.  Not a standard length.".Formats(str.Length));
            return ByteArrayToLong(StrToByteArray(str));
        }


        /// <summary>
        /// Stores the amount as a long scaled by 10,000 and encodes it with LongToByteArray. The
        /// decimal-to-long cast drops digits beyond four decimal places, so 12.34567 is stored as
        /// 123456 and reads back as 12.3456. An amount too large for a long after scaling throws
        /// OverflowException.
        /// </summary>
        public static byte[] CurrencyToByteArray(Currency value)
        {
            // decimal math is slower... only care about out to 4 decimal places 
            byte[] result = LongToByteArray((Int64)((decimal)value * 10000));

            return result;
        }


        /// <summary>
        /// Reverses CurrencyToByteArray by dividing the stored long by 10,000, so 123456 becomes
        /// 12.3456; the array must be exactly eight bytes.
        /// </summary>
        public static Currency ByteArrayToCurrency(byte[] arr)
        {
            // decimal math is slower... only care about out to 4 decimal places 
            if (arr.Length != sizeof(Int64)) throw new ArgumentException("Cannot convert %s byte array to Money.  Not a standard length.".Formats(arr.Length));
            Currency result = (Currency)((decimal)ByteArrayToLong(arr) / 10000);

            return result;
        }


        /// <summary>
        /// Same scaling and truncation as CurrencyToByteArray, but it produces the string form
        /// through LongToByteString.
        /// </summary>
        public static string CurrencyToByteString(Currency value)
        {
            return LongToByteString((Int64)((decimal)value * 10000));
        }


        /// <summary>
        /// Requires eight characters, then goes through ByteArrayToCurrency, which applies the
        /// 10,000 scale.
        /// </summary>
        public static Currency StringToCurrency(string str)
        {
            if (str.Length != sizeof(Int64)) throw new ArgumentException("Cannot convert {0} character string to Money.  Not a standard length.".Formats(str.Length));
            return ByteArrayToCurrency(StrToByteArray(str));
        }


        /// <summary>
        /// Copies the float's IEEE 754 single-precision bits in machine order; 1.0f gives {0x00,
        /// 0x00, 0x80, 0x3F} on little-endian hardware.
        /// </summary>
        public unsafe static byte[] FloatToByteArray(float value)
        {
            byte[] result = new byte[4];
            byte* vPtr = (byte*)&value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Reads the first four bytes as a float; at least four are required.
        /// </summary>
        public unsafe static float ByteArrayToFloat(byte[] arr)
        {
            float result;

            fixed (byte* ptr = &arr[0])
            {
                result = *(float*)ptr;
            }

            return result;
        }


        public static string FloatToByteString(float value)
        {
            return ByteArrayToString(FloatToByteArray(value));
        }


        /// <summary>
        /// Four characters, one per byte of the float.
        /// </summary>
        public static float StringToFloat(string str)
        {
            if (str.Length != 4) throw new ArgumentException("Cannot convert {0} character string to float.  Not a standard length.".Formats(str.Length));
            return ByteArrayToFloat(StrToByteArray(str));
        }


        /// <summary>
        /// Copies the double's eight IEEE 754 bytes in machine order; 1.0 gives 00 00 00 00 00 00
        /// F0 3F on little-endian hardware.
        /// </summary>
        public unsafe static byte[] DoubleToByteArray(double value)
        {
            byte[] result = new byte[8];
            byte* vPtr = (byte*)&value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Reads the first eight bytes as a double; at least eight are required.
        /// </summary>
        public unsafe static double ByteArrayToDouble(byte[] arr)
        {
            double result;

            fixed (byte* ptr = &arr[0])
            {
                result = *(double*)ptr;
            }

            return result;
        }


        public static string DoubleToByteString(double value)
        {
            return ByteArrayToString(DoubleToByteArray(value));
        }


        /// <summary>
        /// Eight characters, one per byte of the double.
        /// </summary>
        public static double StringToDouble(string str)
        {
            if (str.Length != 8) throw new ArgumentException("Cannot convert {0} character string to double.  Not a standard length.".Formats(str.Length));
            return ByteArrayToDouble(StrToByteArray(str));
        }


        /// <summary>
        /// Copies the 16 bytes of the decimal as they sit in memory; ByteArrayToDecimal reads them
        /// back the same way, so the round trip keeps the value and its scale.
        /// </summary>
        public unsafe static byte[] DecimalToByteArray(decimal value)
        {
            byte[] result = new byte[16];
            byte* vPtr = (byte*)&value;

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = vPtr[i];
            }

            return result;
        }


        /// <summary>
        /// Reads the first 16 bytes as a decimal; the array must hold at least 16 bytes in the
        /// layout DecimalToByteArray writes.
        /// </summary>
        public unsafe static decimal ByteArrayToDecimal(byte[] arr)
        {
            decimal result;

            fixed (byte* ptr = &arr[0])
            {
                result = *(decimal*)ptr;
            }

            return result;

        }


        public static string DecimalToByteString(decimal value)
        {
            return ByteArrayToString(DecimalToByteArray(value));
        }


        /// <summary>
        /// Sixteen characters, one per byte of the decimal.
        /// </summary>
        public static decimal StringToDecimal(string str)
        {
            if (str.Length != 16) throw new ArgumentException("Cannot convert {0} character string to decimal.  Not a standard length.".Formats(str.Length));
            return ByteArrayToDecimal(StrToByteArray(str));
        }


        /// <summary>
        /// Turns an Excel-style day serial into a date by counting whole days of ticks from
        /// DateTime's zero point. For example, serial 1 is first raised to 2, giving 693595 days of
        /// ticks. No range check is made here, so a negative serial can produce a tick count that
        /// DateTime rejects.
        /// </summary>
        public static DateTime ConvertExcelDate(int serialNumber)
        {
            // Only serials below 60 are shifted up by one, so 59 and 60 both end up as 60 and give
            // the same date; from 60 on, each serial maps to its own day.
            if (serialNumber < 60) serialNumber += 1;
            return new DateTime((serialNumber + 693593) * TimeSpan.TicksPerDay);
        }


        /// <summary>
        /// Parses the serial from text with the current culture and rejects non-integers and
        /// negative values with ArgumentOutOfRangeException before calling the integer overload.
        /// </summary>
        public static DateTime ConvertExcelDate(string serialNumber)
        {
            int numericSerial;
            if (!int.TryParse(serialNumber, out numericSerial) || numericSerial < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(serialNumber), serialNumber, $"The Excel serial date integer string cannot be converted to an integer.");
            }
            return ConvertExcelDate(numericSerial);
        }


        /// <summary>
        /// Lowercases the value of every FIELD NAME="..." attribute in the text, leaving the rest
        /// untouched; for example, FIELD NAME="TotalTax" becomes FIELD NAME="totaltax". Null or
        /// empty input is returned as-is.
        /// </summary>
        public static string LCaseFieldNames(String Data)
        {
            if (String.IsNullOrEmpty(Data))
            {
                Log.Debug($"Util.{nameof(LCaseFieldNames)}: data is null or empty - nothing to do");
                return Data;
            }

            // The pattern is case-sensitive, so "field name=" is not changed; ToLower uses the
            // current culture, and the replacement is applied only inside the text of each match.
            return Regex.Replace(Data, "FIELD NAME=\"(\\S+)\"",
                m => m.Value.Replace(m.Groups[1].Value, m.Groups[1].Value.ToLower()));
        }


        public static string GetXPathIDFromXmlNode(XmlNode xmlNode)
        {
            string strElementID = xmlNode.Name;

            // The attribute checks are limited to elements because other node types, such as the
            // document node, have a null Attributes collection.
            if (xmlNode.NodeType == XmlNodeType.Element)
            {
                if (xmlNode.Attributes["NAME"] != null)
                {
                    strElementID = strElementID + " [ @NAME='" + xmlNode.Attributes["NAME"].Value + "' ]";
                }

                if (xmlNode.Attributes["name"] != null)
                {
                    strElementID = strElementID + " [ @name='" + xmlNode.Attributes["name"].Value + "' ]";
                }

                if (xmlNode.Attributes["FORM"] != null)
                {
                    strElementID = strElementID + " [ @FORM='" + xmlNode.Attributes["FORM"].Value + "' ]";
                }
            }

            return strElementID;
        }


        public static string GetFullXPathFromNode(XmlNode tempNode)
        {
            string strFullXPath = "";

            // An attribute's ParentNode is null, so the walk must continue from OwnerElement, or
            // the path would stop at the attribute.
            if (tempNode is XmlAttribute)
            {
                strFullXPath = "@" + tempNode.Name;
                tempNode = ((XmlAttribute)tempNode).OwnerElement;
            }

            // A do-while runs at least once, so a node with no parent still contributes its own
            // step.
            do
            {
                if (strFullXPath == "")
                {
                    strFullXPath = GetXPathIDFromXmlNode(tempNode);
                }
                else
                {
                    strFullXPath = GetXPathIDFromXmlNode(tempNode) + "/" + strFullXPath;
                }

                // The loop ends after the XmlDocument, whose ParentNode is null.
                tempNode = tempNode.ParentNode;
            }
            while (tempNode != null);

            return strFullXPath;
        }

        /// <summary>
        /// Saves with the suffix "original", giving a file named "{id}.original.xml".
        /// </summary>
        public static void SaveReturn(string subfolder, XmlDocument doc, string id) => SaveReturn(subfolder, doc, id, "original");

        /// <summary>
        /// Writes doc as indented XML to "{exe folder}\{subfolder}\{id}.{suffix}.xml", creating the
        /// folder if needed and overwriting any existing file; a null document is logged and
        /// skipped.
        /// </summary>
        public static void SaveReturn(string subfolder, XmlDocument doc, string id, string suffix)
        {
            if (doc == null)
            {
                Log.Debug($"Util.{nameof(SaveReturn)}: document is null");
                return;
            }

            // The base is the folder of the running executable, not the current directory, so
            // where the file lands doesn't depend on how the program was started.
            string fileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), subfolder, $"{id}.{suffix}.xml");

            string path = Path.GetDirectoryName(fileName);
            // XmlWriter.Create doesn't create missing folders, so the directory must exist before
            // the writer opens the file.
            if (!Directory.Exists(path))
            {
                Log.DebugFormat("Util.{0}: creating ReturnPath '{1}'", nameof(SaveReturn), path);
                Directory.CreateDirectory(path);
            }

            Log.DebugFormat("Writing XML file to: {0}", fileName);

            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;

            // The using block disposes the writer, which flushes the last buffered content and
            // closes the file.
            using (XmlWriter writer = XmlWriter.Create(fileName, writerSettings))
            {
                doc.Save(writer);
            }
        }

        /// <summary>
        /// Returns a new document whose root keeps the original root's name and holds only its
        /// TAXFORM children, sorted by NAME, book, INSTANCEMAJOR (as a number), OCCUR (as a number)
        /// and DESC. Root attributes and any other child nodes are not carried over. Any failure,
        /// such as a non-integer INSTANCEMAJOR that breaks the int? cast, is logged and gives null,
        /// so callers must check for null.
        /// </summary>
        public static XmlDocument SortTaxReturnXml(XmlDocument docIn)
        {
            Log.Debug(@"Sorting XML file");

            try
            {
                var xdoc = docIn.ToXDocument();

                // Missing attributes become null keys, which sort before any value; LINQ orderby
                // is stable, so forms with equal keys keep their document order.
                XDocument xsorted = new XDocument(
                    new XElement(xdoc.Root.Name,
                                 from form in xdoc.Root.Elements("TAXFORM")
                                 orderby (string)form.Attribute("NAME"),
                                         (string)form.Attribute("book"),
                                         (int?)form.Attribute("INSTANCEMAJOR"),
                                         (int?)form.Attribute("OCCUR"),
                                         (string)form.Attribute("DESC")
                                 select form
                                ));

                return xsorted.ToXmlDocument();
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Util.{0}: {1} caught sorting return:  {2}", nameof(SortTaxReturnXml), ex.GetType().Name, ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Runs a named formula chosen by the first dot-separated part of formula, upper-cased; an
        /// optional second part picks a sub-result, as in "$CSZ.Z" or "$COAL.2". Every formula
        /// returns a string, and "" stands for "no result". Unknown names are logged and also give
        /// "".
        /// </summary>
        public static string Compute(XmlElement elForm, string formula, params string[] args)
        {
            Log.DebugFormat("Util.Compute called for formula {0}", formula);

            // Upper-casing first makes both the formula name and its selector case-insensitive, so
            // "$csz.c" works; a null formula throws here.
            string[] vFormula = formula.ToUpper().Split('.');
            // Each null argument is replaced by "" and every argument is trimmed in place, so the
            // rest of the code can skip null checks; an array passed in by the caller is changed
            // by this.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                {
                    args[i] = "";
                }
                args[i] = args[i].Trim();
                Log.DebugFormat("ARG{0} = '{1}'", i, args[i]);
            }

            switch (vFormula[0])
            {
                // Works out a percentage from up to seven amounts laid out as numbered lines;
                // missing or unparseable arguments count as 0. As a worked case, L5=10000,
                // L6=4000, L8=1000, L9=200, L11=300, L12=100 and L15=500 give L7=6000, L10=800,
                // L13=1200, L14=8800, L16=8300, L17=2800, L18=8800 and L19 of about 94.318.
                case "$6252_19":
                    decimal Line5 = 0, Line6 = 0, Line8 = 0, Line9 = 0, Line11 = 0, Line12 = 0, Line15 = 0;
                    if (args.Length > 0)
                    {
                        decimal.TryParse(args[0], out Line5);               // CarResult.BusinessExpenseBeforeLim = a208;
                    }
                    if (args.Length > 1)
                    {
                        decimal.TryParse(args[1], out Line6);               // CarResult.BusinessPrecentLimit = a232;
                    }
                    if (args.Length > 2)
                    {
                        decimal.TryParse(args[2], out Line8);               // CarResult.BusinessInsurance = a226;
                    }
                    if (args.Length > 3)
                    {
                        decimal.TryParse(args[3], out Line9);               // CarResult.BusinessRegFee = a228;
                    }
                    if (args.Length > 4)
                    {
                        decimal.TryParse(args[4], out Line11);              // CarResult.BusinessRepair = a230;
                    }
                    if (args.Length > 5)
                    {
                        decimal.TryParse(args[5], out Line12);              // CarResult.BusinessTires = a229;
                    }
                    if (args.Length > 6)
                    {
                        decimal.TryParse(args[6], out Line15);              // CarResult.BusinessExpMorePublic = a234;
                    }

                    Log.DebugFormat("Line 5 = {0}", Line5);
                    Log.DebugFormat("Line 6 = {0}", Line6);
                    decimal Line7 = Line5 - Line6;
                    Log.DebugFormat("Line 7 = {0} (l5 - l6)", Line7);

                    Log.DebugFormat("Line 8 = {0}", Line8);
                    Log.DebugFormat("Line 9 = {0}", Line9);
                    decimal Line10 = (Line8 - Line9);
                    Log.DebugFormat("Line 10 = {0} (l8 - l9)", Line10);

                    Log.DebugFormat("Line 11 = {0}", Line11);
                    Log.DebugFormat("Line 12 = {0}", Line12);
                    decimal Line13 = Line10 + Line11 + Line12;
                    Log.DebugFormat("Line 13 = {0} (l10 + l11 + l12)", Line13);

                    decimal Line14 = Line5 - Line13;
                    Log.DebugFormat("Line 14 = {0} (l5 - l13)", Line14);

                    if (Line14 <= 0)
                    {
                        Log.Debug("Compute $6252_19: Line 14 < 0, nothing to do");
                        return "0";
                    }

                    Log.DebugFormat("Line 15 = {0}", Line15);
                    decimal Line16 = Line14 - Line15;
                    Log.DebugFormat("Line 16 = {0} (l14 - l15)", Line16);

                    decimal Line17 = Math.Max(0, Line6 - Line13);
                    Log.DebugFormat("Line 17 = {0} Max(0, l6 - l13)", Line17);

                    decimal Line18 = Line7 + Line17;
                    Log.DebugFormat("Line 18 = {0} (l7 + l17)", Line18);

                    // Guards the division below; decimal division by zero would throw
                    // DivideByZeroException.
                    if (Line18 == 0)
                    {
                        Log.Debug("Compute $6252_19: Line 18 = 0, cannot divide by zero, invalid result.");
                        return "";
                    }

                    decimal Line19 = (Line16 / Line18) * 100;
                    Log.DebugFormat("Line 19 = {0}% (l16 / l18 * 100)", Line19);

                    // The "0.0##" format always shows at least one decimal place and at most
                    // three, rounding beyond that, so 94.3181... becomes "94.318" and 50 becomes
                    // "50.0".
                    return Line19.ToString("0.0##");

                // Gives the business share of the total as a percentage; for example, 6000, 3000
                // and 1000 give "60", and 1000, 2000 and 0 give "33.33".
                case "$BUS_USE_MILES":
                    decimal BusTotal = 0, TotalCar = 0, TotalTruck = 0;
                    if (args.Length > 0)
                    {
                        decimal.TryParse(args[0], out BusTotal);
                    }
                    if (args.Length > 1)
                    {
                        decimal.TryParse(args[1], out TotalCar);
                    }
                    if (args.Length > 2)
                    {
                        decimal.TryParse(args[2], out TotalTruck);
                    }
                    decimal Total = BusTotal + TotalCar + TotalTruck;

                    // A non-positive business total or overall total returns "" instead of 0%, and
                    // this also keeps the division below from hitting zero.
                    if (BusTotal <= 0 || Total <= 0)
                    {
                        return "";
                    }

                    // The "##0.##" format drops trailing zeros and rounds to at most two decimals.
                    decimal Bus = BusTotal / Total * 100;
                    return Bus.ToString("##0.##");


                // Returns "X" to raise a flag, or "" for no flag. The arguments are bonus, prior
                // bonus, a certify flag and a business-use percent. Empty or non-numeric amounts
                // count as 0. For example, ("0","0") gives "X", ("500","0","true","40") gives "X",
                // and ("500","0","true","60") gives "".
                case "$BONUSDECLINE":
                    string strBonus = null, strPriorBonus = null, strBusUsePercent = null;
                    decimal dBonus = 0, dPriorBonus = 0, dBusUsePercent = 0;
                    string result = "";
                    bool bCertify = false;

                    // With no arguments the flag is raised straight away and none of the checks
                    // below run.
                    if (args.Length < 1)
                    {
                        result = "X"; // no parameters passed, throw a flag
                    }
                    else
                    {
                        strBonus = args[0].Trim();
                        if (!decimal.TryParse(strBonus, out dBonus))
                        {
                            if (debugUtil) { Log.DebugFormat("$BONUSDECLINE Bonus '{0}' not a number, so zero", strBonus); }
                            dBonus = 0;
                        }

                        if (args.Length > 1)
                        {
                            strPriorBonus = args[1].Trim();
                            if (!decimal.TryParse(strPriorBonus, out dPriorBonus))
                            {
                                if (debugUtil) { Log.DebugFormat("$BONUSDECLINE PriorBonus '{0}' not a number, so zero", strPriorBonus); }
                                dPriorBonus = 0;
                            }
                        }
                        else
                        {
                            if (debugUtil) { Log.Debug("$BONUSDECLINE PriorBonus not specified"); }
                        }

                        if (args.Length > 2)
                        {
                            // bool.TryParse accepts only "true" or "false" in any letter case;
                            // text such as "Y" or "1" leaves bCertify false.
                            bool.TryParse(args[2].Trim(), out bCertify);
                        }

                        if (args.Length > 3)
                        {
                            strBusUsePercent = args[3].Trim();
                            if (!decimal.TryParse(strBusUsePercent, out dBusUsePercent))
                            {
                                if (debugUtil) { Log.DebugFormat("$BONUSDECLINE BusUsePercent '{0}' not a number, so zero", strBusUsePercent); }
                                dBusUsePercent = 0;
                            }

                            // The certify check runs only when a percent argument is given; a
                            // certified item under 50% raises the flag.
                            if (bCertify && dBusUsePercent < 50)
                            {
                                result = "X"; // not certified, throw a flag
                            }
                        }
                        else
                        {
                            if (debugUtil) { Log.Debug("$BONUSDECLINE BusUsePercent not specified"); }
                        }

                        // This check doesn't depend on the others, so it can raise the flag even
                        // when the certify test passed; if only one argument is given, the prior
                        // bonus stays 0 and a zero bonus alone raises the flag.
                        if (dBonus == 0 && dPriorBonus == 0)
                        {
                            if (debugUtil) { Log.Debug("$BONUSDECLINE Both zero, flag it!"); }
                            result = "X";
                        }
                    }

                    if (debugUtil) { Log.DebugFormat("Util COMPUTE $BONUSDECLINE '{0}','{1}' returns '{2}'", strBonus, strPriorBonus, result); }
                    return result;

                // Splits a "CITY[,] STATE ZIP" string on its last two spaces and returns the part
                // named by the selector: C for city, S for state, Z for ZIP. A missing argument, a
                // missing selector, a blank string, or fewer than two usable spaces gives "".
                case "$CSZ":
                    if (args.Length < 1)
                    {
                        if (debugUtil) { Log.Debug("No parameters passed into Util.Compute $CSZ"); }
                        return "";
                    }
                    if (vFormula.Count() < 2)
                    {
                        if (debugUtil) { Log.Debug("No formula parts for Util.Compute $CSZ"); }
                        return "";
                    }
                    int iSpace1 = 0, iSpace2 = 0;
                    // Replace removes one space from each pair it finds, so a run of three or four
                    // spaces still leaves two spaces behind.
                    string strCSZ = args[0].Replace("  ", " ").Trim(), strCity, strState, strZip;
                    if (string.IsNullOrWhiteSpace(strCSZ))
                    {
                        if (debugUtil) { Log.DebugFormat("$CSZ: arguemnt '{0}' is blank.", strCSZ); }
                        return "";
                    }
                    // The ZIP is taken to be everything after the last space, so a state of more
                    // than one word isn't supported: "New York NY 10001" splits into "New York",
                    // "NY" and "10001".
                    iSpace2 = strCSZ.LastIndexOf(' ');  // starting from the back, the space before "ZIP"
                    if (iSpace2 > 0)
                    {
                        // The state is taken as the single token between this earlier space and
                        // the ZIP's space.
                        iSpace1 = strCSZ.Left(iSpace2 - 1).LastIndexOf(' ');
                    }

                    // An index below 1 means a space wasn't found or sits at the very start, so
                    // there's no room for a city; for example, "Boston 02101" is rejected.
                    if (iSpace2 < 1 || iSpace1 < 1 || iSpace1 == iSpace2)
                    {
                        if (debugUtil) { Log.DebugFormat("$CSZ: String '{0}' not formatted 'CITY PARTS[,] STATE ZIP'", strCSZ); }
                        return "";
                    }

                    strCity = strCSZ.Left(iSpace1).Trim(new Char[] { ',', ' ' });
                    // For "Springfield, IL 62704-1234", the split spaces are at 12 and 15, so the
                    // state is the two characters from index 13, "IL".
                    strState = strCSZ.Substring(iSpace1 + 1, iSpace2 - iSpace1 - 1);
                    // Hyphens are removed, so "62704-1234" comes back as "627041234".
                    strZip = strCSZ.Substring(iSpace2 + 1).Replace("-", "");
                    if (debugUtil) { Log.DebugFormat("$CSZ: String '{0}' split into '{1}', '{2}', '{3}'", strCSZ, strCity, strState, strZip); }

                    switch (vFormula[1])
                    {
                        case "C":
                            return strCity;
                        case "S":
                            return strState;
                        case "Z":
                            return strZip;
                        default:
                            return "";
                    }

                // Splits a name at its first space into first (F) and last (L) parts; for example,
                // "Mary Ann Smith" gives "Mary" and "Ann Smith". A missing argument or missing
                // selector gives "".
                case "$NAME2":
                    if (args.Length < 1)
                    {
                        if (debugUtil) { Log.Debug("No parameters passed into Util.Compute $NAME2"); }
                        return "";
                    }
                    if (vFormula.Count() < 2)
                    {
                        if (debugUtil) { Log.Debug("No formula parts for Util.Compute $NAME2"); }
                        return "";
                    }
                    string strNameF, strNameL;
                    string strName = args[0].Collapse().Trim();
                    iSpace1 = strName.IndexOf(' ');  // firstname, lastname
                    // With no space, or a space at index 0, the whole string is treated as the
                    // last name and the first name is "".
                    if (iSpace1 <= 0)
                    {
                        Log.InfoFormat("$NAME2: String '{0}' not formatted 'F L', using last name only", strName);
                        strNameF = "";  // entire string is presumed the last name
                        strNameL = strName;
                    }
                    else
                    {
                        strNameF = strName.Left(iSpace1).Trim();
                        strNameL = strName.Substring(iSpace1 + 1).Trim();
                    }
                    if (debugUtil) { Log.DebugFormat("COMPUTE: $NAME2,{0}: Split '{1}' into '{2}' and '{3}'", vFormula[1], strName, strNameF, strNameL); }

                    // The selector is already upper-case, so the second ToUpper changes nothing;
                    // an unknown selector breaks into an attached debugger and returns "".
                    switch (vFormula[1].ToUpper())
                    {
                        case "F":
                            return strNameF;
                        case "L":
                            return strNameL;
                        default:
                            Log.DebugFormat("COMPUTE: $NAME2,{0}: Name part is invalid", vFormula[1], strName, strNameF, strNameL);
                            if (Debugger.IsAttached)
                            {
                                Debugger.Break();
                            }
                            return "";
                    }

                // Reads an attribute from another form in the same document when that form can be
                // found, and from the current form elForm otherwise. The arguments are form name,
                // instance, and attribute name; there must be at least three, and the attribute
                // name must not be empty.
                case "$HEREORTHERE":
                    string strResult = "";

                    if (args.Length < 3)
                    {
                        if (debugUtil) { Log.Warn("Three parameters are required for Util.Compute $HEREORTHERE"); }
                        if (Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }
                        return "";
                    }

                    string strFormName = args[0].Replace("  ", " ").Trim();
                    string strInstance = args[1].Replace("  ", " ").Trim();
                    string strAttrName = args[2].Replace("  ", " ").Trim();
                    if (debugUtil) { Log.DebugFormat("Util.Compute $HEREORTHERE Form = {0}, Inst = {1}, Attr = {2}", strFormName, strInstance, strAttrName); }

                    if (string.IsNullOrEmpty(strAttrName))
                    {
                        if (debugUtil) { Log.Warn("Attribute parameter MUST be specified for Util.Compute $HEREORTHERE"); }
                        if (Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }
                        return "";
                    }

                    // The other form is looked up only when both its name and its instance are
                    // given; otherwise the current form is used.
                    if (!string.IsNullOrEmpty(strFormName) && !string.IsNullOrEmpty(strInstance))
                    {
                        string XPath = "/TAXRETURN/TAXFORM [ @NAME = \"" + strFormName + "\" ] [ @INSTANCEMAJOR = \"" + strInstance + "\" ]";

                        if (debugUtil) { Log.DebugFormat("Util.Compute $HEREORTHERE xpath = {0}", XPath); }
                        // The search runs over elForm's whole owning document, starting at the
                        // TAXRETURN root, and takes the first form that matches both NAME and
                        // INSTANCEMAJOR.
                        XmlElement eltgt = (XmlElement)elForm.OwnerDocument.SelectSingleNode(XPath);
                        if (eltgt != null)
                        {
                            // Once the other form is found, its value is returned even if it is
                            // empty, because GetAttribute gives "" for a missing attribute; there
                            // is no fall back to the current form in that case.
                            strResult = eltgt.GetAttribute(strAttrName);
                            if (debugUtil) { Log.DebugFormat("Util.Compute $HEREORTHERE @{0} from specified node = '{1}'", strAttrName, strResult); }
                            return strResult;
                        }
                    }

                    strResult = elForm.GetAttribute(strAttrName);
                    if (debugUtil) { Log.DebugFormat("Util.Compute $HEREORTHERE @{0} from current node = '{1}'", strAttrName, strResult); }
                    return strResult;

                // Returns the Nth non-empty argument, where N comes from the selector and defaults
                // to 1; for example, "$COAL.2" over ("", "A", "", "B") gives "B". An N of zero, a
                // negative N, or one larger than the number of non-empty values gives "".
                case "$COALESCE":
                case "$COAL":
                    int iCoalCount = 0;
                    int iCoalOccur = 1;
                    string strCoalResult = "";

                    // A selector that isn't a number is logged as a formula error and gives ""
                    // without looking at the arguments.
                    if (vFormula.Length > 1)    // contains parameters to determine which value, default = first
                    {
                        if (!Int32.TryParse(vFormula[1], out iCoalOccur))
                        {
                            Log.WarnFormat("Formula error - invalid suffix COALESCE, must be a number.  Formula: '{0}'", vFormula[1]);
                            return "";
                        }
                    }

                    Log.DebugFormat("COMPUTE.{0} returning non-empty value {1}.", formula, iCoalOccur);
                    // The arguments were trimmed earlier, so values made only of spaces count as
                    // empty and are skipped.
                    foreach (var arg in args)
                    {
                        if (!string.IsNullOrEmpty(arg))
                        {
                            ++iCoalCount;
                            if (debugUtil) { Log.DebugFormat("COMPUTE.{0} value {1} not empty: '{2}'", formula, iCoalCount, arg); }

                            if (iCoalCount == iCoalOccur)
                            {
                                strCoalResult = arg;
                                if (debugUtil) { Log.DebugFormat("COMPUTE.{0} returning value {1}: '{2}'", formula, iCoalCount, strCoalResult); }
                                break;
                            }
                        }
                        else
                        {
                            if (debugUtil) { Log.DebugFormat("COMPUTE.{0} skipping empty value '{1}'", formula, arg); }
                        }
                    }

                    if (debugUtil) { Log.DebugFormat("COMPUTE.{0} returning: '{1}'", formula, strCoalResult); }
                    return strCoalResult;

                // Returns the SSN as nine digits with its hyphens removed ("123-45-6789" gives
                // "123456789"), or "" if the first argument isn't in that exact hyphenated form.
                case "$ISSSN":
                    if (args.Length < 1)
                    {
                        if (debugUtil) { Log.Debug("No parameters passed into Util.Compute $ISSSN"); }
                        return "";
                    }

                    if (Util.IsSsnFormat(args[0]))
                    {
                        return args[0].Replace("-", "");
                    }

                    return "";

                // Same as $ISSSN but for the EIN form: "12-3456789" gives "123456789", and
                // anything else gives "".
                case "$ISEIN":
                    if (args.Length < 1)
                    {
                        if (debugUtil) { Log.Debug("No parameters passed into Util.Compute $ISSSN"); }
                        return "";
                    }

                    if (Util.IsEinFormat(args[0]))
                    {
                        return args[0].Replace("-", "");
                    }

                    return "";

                // Returns "E" for an EIN-shaped ID and "S" for an SSN-shaped one; the two forms
                // differ in length (10 against 11), so the order of the checks doesn't change the
                // result.
                case "$SSNOREIN":
                    if (args.Length < 1)
                    {
                        if (debugUtil) { Log.Debug("No parameter passed into Util.Compute $SSNOREIN"); }
                        return "";
                    }
                    if (Util.IsEinFormat(args[0]))
                    {
                        return "E";
                    }
                    else if (Util.IsSsnFormat(args[0]))
                    {
                        return "S";
                    }

                    return "";

                // Turns values that start with the two marker phrases, in any letter case, into
                // fixed codes; any other value is passed back trimmed but otherwise unchanged.
                case "$APPLDFOR_FORGEINUS":
                    if (args.Length < 1)
                    {
                        if (debugUtil) { Log.Debug("No parameter passed into Util.Compute $APPLDFOR_FORGEINUS"); }
                        return "";
                    }
                    if (args[0].StartsWith("Applied For", StringComparison.OrdinalIgnoreCase))
                    {
                        return "APPLD FOR";
                    }
                    else if (args[0].StartsWith("Foreign US", StringComparison.OrdinalIgnoreCase))
                    {
                        return "FOREIGNUS";
                    }

                    return args[0];

                // An unknown formula name logs a warning and breaks into an attached debugger so
                // the bad mapping is seen during development; at run time it just gives "".
                default:
                    Log.WarnFormat("Compute: Global formula '{0}' does not exist.  Specified formula: {1}", vFormula[0], formula);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    return "";
            }
        }


        /// <summary>
        /// Turns a country name into a two-letter code through a fixed table. Null or empty input
        /// gives "", and a name not in the table also gives "", so callers can't tell "no input"
        /// from "unknown".
        /// </summary>
        public static string ForeignCountryCode(string foreignCountry)
        {
            if (string.IsNullOrEmpty(foreignCountry))
            {
                return string.Empty;
            }

            // Any two-character input is returned as given, without being checked or upper-cased,
            // so "us" comes back as "us".
            if (foreignCountry.Length == 2)     // presume it's a code
            {
                return foreignCountry;
            }

            // reference: https://www.irs.gov/businesses/corporations/international-jurisdiction-codes
            switch (foreignCountry.ToUpper().Replace(".", string.Empty))
            {
                // Matching is on the upper-cased name with periods removed, so "St. Lucia" becomes
                // "ST LUCIA". Spaces aren't trimmed, so " CANADA" doesn't match. Several spellings
                // map to the same code, and a three-letter name like "USA" isn't listed and gives
                // "".
                case "ABU DHABI": return "TC";
                case "AFGHANISTAN": return "AF";
                case "AKROTIRI BASE AREA": return "AX";
                case "AKROTIRI": return "AX";
                case "ALBANIA": return "AL";
                case "ALGERIA": return "AG";
                case "ANDORRA": return "AN";
                case "ANGOLA": return "AO";
                case "ANGUILLA": return "AV";
                case "ANTARCTICA": return "AY";
                case "ANTIGUA AND BARBUDA": return "AC";
                case "ANTIGUA & BARBUDA": return "AC";
                case "ARGENTINA": return "AR";
                case "ARMENIA": return "AM";
                case "ARUBA": return "AA";
                case "ASHMORE & CARTIER ISLANDS": return "AT";
                case "ASHMORE AND CARTIER ISLANDS": return "AT";
                case "AUSTRALIA": return "AS";
                case "AUSTRIA": return "AU";
                case "AZERBAIJAN": return "AJ";
                case "AZORES": return "PO";
                case "BAHAMAS": return "BF";
                case "BAHRAIN": return "BA";
                case "BAKER ISLANDS": return "FQ";
                case "BAKER ISLAND": return "FQ";
                case "BALEARIC ISLANDS": return "SP";
                case "BANGLADESH": return "BG"; 
                case "BARBADOS": return "BB";
                case "BASSAS DA INDIA": return "BS";
                case "BELARUS": return "BO";
                case "BELGIUM": return "BE";
                case "BELIZE": return "BH";
                case "BENIN": return "BN";
                case "BENIN (DAHOMEY)": return "BN";
                case "DAHOMEY": return "BN";
                case "BERMUDA": return "BD";
                case "BHUTAN": return "BT";
                case "BOLIVIA": return "BL";
                case "BONAIRE": return "NT";
                case "BOSNIA-HERZEGOVINA": return "BK";
                case "BOTSWANA": return "BC";
                case "BOUVET ISLAND": return "BV";
                case "BRAZIL": return "BR";
                case "BRITISH INDIAN OCEAN TERRITORY": return "IO";
                case "BRITISH VIRGIN ISLANDS": return "VI";
                case "BRUNEI": return "BX";
                case "BULGARIA": return "BU";
                case "BURKINA FASO": return "UV";
                case "BURKINA FASO (UPPER VOLTA)": return "UV";
                case "UPPER VOLTA": return "UV";
                case "BURMA": return "BM";
                case "BURUNDI": return "BY";
                case "CAMBODIA": return "CB"; 
                case "CAMBODIA (KAMPUCHEA)": return "CB";
                case "KAMPUCHEA": return "CB";
                case "CAMEROON": return "CM";
                case "CANADA": return "CA";
                case "CANARY ISLANDS": return "SP";
                case "CAPE VERDE": return "CV";
                case "CAYMAN ISLANDS": return "CJ";
                case "CENTRAL AFRICAN REPUBLIC": return "CT";
                case "CHAD": return "CD";
                case "CHILE": return "CI";
                case "CHINA": return "CH"; 
                case "CHRISTMAS ISLAND": return "KT";
                case "CLIPPERTON ISLAND": return "IP";
                case "COCOS (KEELING) ISLANDS": return "CK";
                case "COLOMBIA": return "CO"; 
                case "COMOROS": return "CN";
                case "CONGO (BRAZZAVILLE)": return "CF";
                case "CONGO (DEMOCRATIC REPUBLIC)": return "CG";
                case "CONGO (KINSHASA)": return "CG";
                case "CONGO (ZAIRE)": return "CG";
                case "ZAIRE": return "CG";
                case "COOK ISLANDS": return "CW";
                case "COOKS ISLANDS": return "CW";
                case "CORAL SEA ISLANDS": return "CR";
                case "CORAL SEA ISLANDS TERRITORY": return "CR";
                case "CORSICA": return "VP";
                case "COSTA RICA": return "CS";
                case "COTE D'IVOIRE (IVORY COAST)": return "IV";
                case "IVORY COAST": return "IV";
                case "CROATIA": return "HR";
                case "CUBA": return "CU";
                case "CURACAO": return "NT";
                case "CYPRUS": return "CY";
                case "CZECH REPUBLIC": return "EZ";
                case "DENMARK": return "DA";
                case "DHEKELIA BASE AREA": return "DX";
                case "DHEKELIA": return "DX";
                case "DJIBOUTI": return "DJ";
                case "DOMINICA": return "DO";
                case "DOMINICAN REPUBLIC": return "DR";
                case "DUBAI": return "TC";
                case "EAST TIMOR": return "TT";     // ICFS updated codes
                case "ECUADOR": return "EC";
                case "EGYPT": return "EG";
                case "ELEUTHERA ISLAND": return "BF";
                case "EL SALVADOR": return "ES";
                case "EQUATORIAL GUINEA": return "EK";
                case "ERITREA": return "ER";
                case "ESTONIA": return "EN";
                case "ETHIOPIA": return "ET";
                case "EUROPA ISLAND": return "EU";
                case "FALKLAND ISLANDS (ISLAS MALVINAS)": return "FK";
                case "ISLAS MALVINAS": return "FK";
                case "FAROE ISLANDS": return "FO";
                case "FEDERATED STATES OF MICRONESIA": return "FM";
                case "FIJI": return "FJ";
                case "FINLAND": return "FI";
                case "FRANCE": return "FR";
                case "FRENCH GUIANA": return "FG";
                case "FRENCH POLYNESIA": return "FP";
                case "FRENCH POLYNESIA (TAHITI)": return "FP";
                case "TAHITI": return "FP";
                case "FRENCH SOUTHERN AND ANTARCTIC LANDS": return "FS";
                case "FRENCH SOUTHERN & ANTARCTIC LANDS": return "FS";
                case "GABON": return "GB";
                case "GAMBIA": return "GA";
                case "THE GAMBIA": return "GA";
                case "GAZA STRIP": return "GZ";
                case "GEORGIA": return "GG";
                case "GERMANY": return "GM";
                case "GHANA": return "GH";
                case "GIBRALTAR": return "GI";
                case "GLORIOSO ISLANDS": return "GO";
                case "GREECE": return "GR";
                case "GREENLAND": return "GL";
                case "GRENADA": return "GJ";
                case "GUADELOUPE": return "GP";
                case "GUAM": return "GQ";
                case "GUATEMALA": return "GT";
                case "GUERNSEY": return "GK";
                case "GUINEA": return "GV";
                case "GUINEA-BISSAU": return "PU";
                case "GUYANA": return "GY";
                case "HAITI": return "HA";
                case "HEARD ISLAND AND MCDONALD ISLANDS": return "HM";
                case "HEARD ISLAND & MCDONALD ISLANDS": return "HM";
                case "HONDURAS": return "HO"; 
                case "HONG KONG": return "HK";
                case "HOWLAND ISLAND": return "HQ";
                case "HUNGARY": return "HU"; 
                case "ICELAND": return "IC";
                case "INDIA": return "IN";
                case "INDONESIA": return "ID";
                case "IRAN": return "IR";
                case "IRAQ": return "IZ";
                case "IRELAND": return "EI";
                case "IRELAND (EIRE)": return "EI";
                // Only periods are stripped, so comma forms such as this one need their own
                // entries.
                case "MAN, ISLE OF": return "IM";
                case "ISLE OF MAN": return "IM";
                case "ISRAEL": return "IS";
                case "ITALY": return "IT"; 
                case "JAMAICA": return "JM"; 
                case "JAN MAYEN": return "JN";
                case "JAPAN": return "JA"; 
                case "JARVIS ISLAND": return "DQ";
                case "JERSEY": return "JE";
                case "JOHNSTON ATOLL": return "JQ";
                case "JORDAN": return "JO";
                case "JUAN DE NOVA ISLAND": return "JU";
                case "KAZAKHSTAN": return "KZ";
                case "KENYA": return "KE"; 
                case "KINGMAN REEF": return "KQ";
                case "KIRIBATI": return "KR";
                case "KIRIBATI (GILBERT ISLANDS)": return "KR";
                case "GILBERT ISLANDS": return "KR";
                case "KOREA, DEMOCRATIC PEOPLE'S REPUBLIC OF (NORTH)": return "KN";
                case "KOREA (NORTH)": return "KN";
                case "KOREA, REPUBLIC OF (SOUTH)": return "KS";
                case "KOREA (SOUTH)": return "KS";
                case "KOSOVO": return "YO";
                case "KURILE ISLANDS": return "RS";
                case "KUWAIT": return "KU";
                case "KYRGYZSTAN": return "KG";
                case "LAOS": return "LA"; 
                case "LATVIA": return "LG"; 
                case "LEBANON": return "LE";
                case "LESOTHO": return "LT";
                case "LIBERIA": return "LI";
                case "LIBYA": return "LY";
                case "LIECHTENSTEIN": return "LS";
                case "LITHUANIA": return "LH";
                case "LUXEMBOURG": return "LU";
                case "MACAU": return "MC";
                case "MACEDONIA": return "MK";
                case "MADAGASCAR": return "MA";
                case "MALAWI": return "MI";
                case "MALAYSIA": return "MY"; 
                case "MALDIVES": return "MV"; 
                case "MALI": return "ML";
                case "MALTA": return "MT"; 
                case "MARSHALL ISLANDS": return "RM";
                case "MARTINIQUE": return "MB";
                case "MAURITANIA": return "MR";
                case "MAURITIUS": return "MP";
                case "MAYOTTE": return "MF";
                case "MEXICO":  return "MX";
                case "MICRONESIA": return "FM";
                case "MIDWAY ISLANDS": return "MQ";
                case "MOLDOVA": return "MD";
                case "MONACO": return "MN";
                case "MONGOLIA": return "MG"; 
                case "MONTENEGRO": return "YO";
                case "MONTSERRAT": return "MH";
                case "MOROCCO": return "MO"; 
                case "MOZAMBIQUE": return "MZ"; 
                case "NAMIBIA": return "WA"; 
                case "NAURU": return "NR"; 
                case "NAVASSA ISLAND": return "BQ";
                case "NEPAL": return "NP";
                case "NETHERLANDS": return "NL";
                case "NETHERLANDS ANTILLES": return "NT";
                case "NEW CALEDONIA": return "NC"; 
                case "NEW ZEALAND": return "NZ";
                case "NICARAGUA": return "NU";
                case "NIGER": return "NG"; 
                case "NIGERIA": return "NI";
                case "NIUE": return "NE";
                case "NORFOLK ISLAND": return "NF";
                case "NORTHERN IRELAND": return "UK";
                case "NORTHERN MARIANA ISLANDS": return "CQ";
                case "NORWAY": return "NO";
                case "OMAN": return "MU";
                case "PAKISTAN": return "PK"; 
                case "PALAU": return "PS";
                case "PALMYRA ATOLL": return "LQ";
                case "PANAMA": return "PM";
                case "PAPUA-NEW GUINEA": return "PP";
                case "PAPUA NEW GUINEA": return "PP";
                case "PARACEL ISLANDS": return "PF";
                case "PARAGUAY": return "PA";
                case "PERU": return "PE";
                case "PHILIPPINES": return "RP";
                case "PITCAIRN ISLANDS": return "PC";
                case "PITCAIRN ISLAND": return "PC";
                case "POLAND": return "PL"; 
                case "PORTUGAL": return "PO";
                case "PUERTO RICO": return "RQ"; 
                case "QATAR": return "QA";
                case "REDONDA": return "VI"; 
                case "REUNION": return "RE"; 
                case "ROMANIA": return "RO"; 
                case "RUSSIA": return "RS";
                case "RWANDA": return "RW";
                case "AMERICAN SAMOA": return "WS";
                case "WESTERN SAMOA": return "WS";
                case "SAMOA": return "WS";
                case "RYUKYU ISLANDS": return "JA";
                case "ST BARTHELEMY": return "TB";
                case "SAINT BARTHELEMY": return "TB";
                case "ST HELENA": return "SH"; 
                case "SAINT HELENA": return "SH";
                case "ST KITTS AND NEVIS": return "SC";
                case "SAINT KITTS AND NEVIS": return "SC";
                case "ST KITTS & NEVIS": return "SC";
                case "SAINT KITTS & NEVIS": return "SC";
                // Names with parentheses must match character for character, including the text
                // inside them.
                case "ST KITTS (ST CHRISTOPHER AND NEVIS)": return "SC";
                case "ST KITTS (ST CHRISTOPHER & NEVIS)": return "SC";
                case "ST LUCIA ISLAND": return "ST"; 
                case "SAINT LUCIA ISLAND": return "ST";
                case "ST LUCIA": return "ST"; 
                case "SAINT LUCIA": return "ST"; 
                case "ST MARTIN": return "RN";
                case "SAINT MARTIN": return "RN";
                case "ST PIERRE AND MIQUELON": return "SB";
                case "SAINT PIERRE AND MIQUELON": return "SB";
                case "ST PIERRE & MIQUELON": return "SB";
                case "SAINT PIERRE & MIQUELON": return "SB";
                case "ST VINCENT AND THE GRENADINES": return "VC";
                case "SAINT VINCENT AND THE GRENADINES": return "VC";
                case "ST VINCENT & THE GRENADINES": return "VC";
                case "SAINT VINCENT & THE GRENADINES": return "VC";
                case "SAN MARINO": return "SM";
                case "SAO TOME AND PRINCIPE": return "TP";
                case "SARAWAK": return "MY";
                case "SAUDI ARABIA": return "SA"; 
                case "SENEGAL": return "SG";
                case "SERBIA": return "YO"; // NB: ICFS uses "SB" - hopefully they're simply wrong
                case "SEYCHELLES": return "SE";
                case "SIERRA LEONE": return "SL";
                case "SINGAPORE": return "SN"; 
                case "SINT MAARTEN": return "NN";
                case "SLOVAK REPUBLIC (SLOVAKIA)": return "LO";
                case "SLOVAK REPUBLIC": return "LO";
                case "SLOVAKIA": return "LO";
                case "SLOVENIA": return "SI"; 
                case "SOLOMON ISLANDS": return "BP";
                case "SOMALIA": return "SO";
                case "SOUTH AFRICA": return "SF";
                case "SOUTH GEORGIA AND THE SOUTH SANDWICH ISLANDS": return "SX";
                case "S GEORGIA & S SANDWICH IS": return "SX";
                case "SOUTH SUDAN": return "OD";
                case "SPAIN": return "SP"; 
                case "SPRATLY ISLANDS": return "PG";
                case "SRI LANKA": return "CE"; 
                case "SUDAN": return "SU";
                case "SURINAME": return "NS";
                case "SVALBARD (SPITSBERGEN)": return "SV";
                case "SVALBARD": return "SV";
                case "SWAZILAND": return "WZ";
                case "SWEDEN": return "SW";
                case "SWITZERLAND": return "SZ";
                case "SYRIA": return "SY"; 
                case "TAIWAN": return "TW";
                case "TAJIKISTIN": return "TI";
                case "TAJIKISTAN": return "TI";
                case "TANZANIA": return "TZ";
                case "THAILAND": return "TH"; 
                case "TOGO": return "TO";
                case "TOKELAU": return "TL";
                case "TONGA": return "TN";
                case "TORTOLA": return "VI"; 
                case "TRINIDAD AND TOBAGO": return "TD";
                case "TRINIDAD & TOBAGO": return "TD";
                case "TROMELIN ISLAND": return "TE";
                case "TUNISIA": return "TS";
                case "TURKEY": return "TU"; 
                case "TURKMENISTAN": return "TX";
                case "TURKS AND CAICOS ISLANDS": return "TK";
                case "TUVALU": return "TV";
                case "UGANDA": return "UG";
                case "UKRAINE": return "UP";
                case "UNITED ARAB EMIRATES": return "TC";
                case "UNITED KINGDOM (ENGLAND, NORTHERN IRELAND, SCOTLAND, AND WALES)": return "UK";
                case "UNITED KINGDOM": return "UK";
                case "UNITED STATES": return "US";
                case "URUGUAY": return "UY";
                case "UZBEKISTAN": return "UZ";
                case "VANUATU": return "NH";
                case "HOLY SEE": return "VT";
                case "VATICAN CITY": return "VT";
                case "VENEZUELA": return "VE";
                case "VIETNAM": return "VM"; 
                case "VIRGIN ISLANDS (BRITISH)": return "VI";
                case "VIRGIN ISLANDS": return "VI";
                case "WAKE ISLAND": return "WQ";
                case "WALLIS AND FUTUNA": return "WF";
                case "WALLIS & FUTUNA": return "WF";
                case "WEST BANK": return "WE";
                case "WESTERN SAHARA": return "WI";
                case "WINDWARD ISLANDS": return "VC";
                case "ADEN": return "YM";
                case "YEMEN (ADEN)": return "YM";
                case "YEMEN": return "YM";
                case "YUGOSLAVIA": return "YO";
                case "ZAMBIA": return "ZA";
                case "ZIMBABWE": return "ZI";
                // Catch-all entries for names that stand for other or unnamed countries.
                case "OTHER COUNTRY": return "OC";
                case "OTHER COUNTRIES": return "OC";

                // Anything not listed gives "" rather than an exception.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Joins the parts left to right with Path.Combine; for example, ("C:\a", "b", "c.xml")
        /// gives "C:\a\b\c.xml". An absolute part later in the list replaces everything before it,
        /// no parts give "", and a null part throws ArgumentNullException.
        /// </summary>
        public static string CombinePaths(params string[] paths)
        {
            string result = string.Empty;

            foreach (string path in paths)
            {
                result = Path.Combine(result, path);
            }

            return result;
        }


        /// <summary>
        /// Checks only the first two characters of the ID against the list of accepted prefixes;
        /// the rest isn't validated, so "12-3456789" and "12XYZ" both pass, while prefixes missing
        /// from the list, such as "07" or "89", fail.
        /// </summary>
        public static bool IsValidEin(string tin)
        {
            switch (tin.Left(2))  // first 2 digits of EIN
            {
                case "10":
                case "12":
                    // Andover, MA
                    return true;

                case "60":
                case "67":
                    // Atlanta, GA
                    return true;

                case "50":
                case "53":
                    // Austin, TX
                    return true;

                case "01":
                case "02":
                case "03":
                case "04":
                case "05":
                case "06":
                case "11":
                case "13":
                case "14":
                case "16":
                case "21":
                case "22":
                case "23":
                case "25":
                case "34":
                case "51":
                case "52":
                case "54":
                case "55":
                case "56":
                case "57":
                case "58":
                case "59":
                case "65":
                    // Brookhaven, NY
                    return true;

                case "30":
                case "32":
                case "35":
                case "36":
                case "37":
                case "38":
                case "61":
                    // Cincinnati, OH
                    return true;

                case "15":
                case "24":
                    // Fresno, CA
                    return true;

                case "40":
                case "44":
                    // Kansas City, MO
                    return true;

                case "94":
                case "95":
                    // Ogden, UT
                    return true;

                case "80":
                case "90":
                    // Philadelphia, PA
                    return true;

                case "33":
                case "39":
                case "41":
                case "42":
                case "43":
                case "46":
                case "48":
                case "62":
                case "63":
                case "64":
                case "66":
                case "68":
                case "71":
                case "72":
                case "73":
                case "74":
                case "75":
                case "76":
                case "77":
                case "81":
                case "82":
                case "83":
                case "84":
                case "85":
                case "86":
                case "87":
                case "88":
                case "91":
                case "92":
                case "93":
                case "98":
                case "99":
                    // Internet, EFTPS, and Paper Check Applications in lieu of Form SS-4
                    return true;

                case "20":
                case "26":
                case "27":
                case "45":
                    // International returns
                    return true;

                case "31":
                    // Small Business Administration
                    return true;
            }

            // Reached for any prefix not listed above.
            return false;
        }


        /// <summary>
        /// Adds hyphens to a bare nine-character ID based on the product type: Individual gives
        /// "123-45-6789" and Business gives "12-3456789". Input of any other length, or the None
        /// type, is returned unchanged.
        /// </summary>
        public static string FormatTin(string tin, ProductTypes prod)
        {
            // The length check guards the fixed Substring positions used below, so shorter IDs
            // can't throw here.
            if (tin.Length != 9)
            {
                return tin;
            }

            if (prod == ProductTypes.Individual)
            {
                // individual SSN - format as ###-##-####
                return tin.Left(3) + "-" + tin.Substring(3, 2) + "-" + tin.Right(4);
            }
            else if (prod == ProductTypes.Business)
            {
                // Business BN - format as ##-#######
                return tin.Left(2) + "-" + tin.Right(7);
            }

            return tin;
        }


        /// <summary>
        /// Accepts only "###-##-####": 11 characters, hyphens at indexes 3 and 6, and digits
        /// everywhere else. A null ID throws at the Length check.
        /// </summary>
        public static bool IsSsnFormat(string tin)
        {
            if (tin.Length != 11)
            {
                return false;
            }

            // Removing hyphens must leave nine characters, which with the 11-character length
            // means exactly two hyphens.
            string formatTin = tin.Replace("-", "");
            if (formatTin.Length != 9)
            {
                return false;
            }

            if (!StringExtensions.IsNumeric(formatTin))
            {
                return false;
            }

            // The earlier length check guarantees indexes 3 and 6 exist, so "12-345-6789" fails
            // here rather than throwing.
            if (tin[3] != '-' || tin[6] != '-')
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Accepts only "##-#######": 10 characters, a single hyphen at index 2, and nine digits.
        /// </summary>
        public static bool IsEinFormat(string tin)
        {
            if (tin.Length != 10)
            {
                return false;
            }

            string formatTin = tin.Replace("-", "");
            if (formatTin.Length != 9)
            {
                return false;
            }

            if (!StringExtensions.IsNumeric(formatTin))
            {
                return false;
            }

            // This position check rejects "123-456789", which passes the length and digit tests
            // but has its hyphen in the wrong place.
            if (tin[2] != '-')
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Adds two numeric strings and returns the sum as a string; a blank or null value counts
        /// as "0", and a non-numeric value throws ArgumentException.
        /// </summary>
        public static string Add(string sA, string sB)
        {
            if (debugUtil) { Log.DebugFormat(@"Util.Add: Adding string value '{0}' to '{1}'", sA ?? "<null>", sB ?? "<null>"); }
            string result = "0";

            if (string.IsNullOrWhiteSpace(sA))
            {
                sA = "0";
            }

            if (string.IsNullOrWhiteSpace(sB))
            {
                sB = "0";
            }

            int iA, iB;
            decimal rA, rB;

            // The integer path is used only when both values parse as int; "1" + "2.5" goes to the
            // decimal path and gives "3.5".
            if (int.TryParse(sA, out iA) && int.TryParse(sB, out iB))
            {
                result = (iA + iB).ToString();
            }
            else if (decimal.TryParse(sA, out rA) && decimal.TryParse(sB, out rB))
            {
                // Decimal addition keeps the larger scale, so "1.50" + "1" gives "2.50".
                result = (rA + rB).ToString();
            }
            else
            {
                throw new ArgumentException("Util.Add: Add cannot be performed as the values are not numeric: '{0}' + '{1}'".Formats(sA ?? "<null>", sB ?? "<null>"));
            }

            if (debugUtil) { Log.DebugFormat(@"Util.Add: '{0}' + '{1}' = {2}", sA ?? "<null>", sB ?? "<null>", result ?? "<null>"); }
            return result;
        }

        /// <summary>
        /// Subtracts sB from sA with the same blank-as-zero, int-then-decimal and
        /// throw-on-non-numeric rules as Add; for example, "5" - "7.25" gives "-2.25".
        /// </summary>
        public static string Subtract(string sA, string sB)
        {
            if (debugUtil) { Log.DebugFormat(@"Util.Subtract: Subtracting new string value '{1}' from '{0}'", sA ?? "<null>", sB ?? "<null>"); }
            string result = "0";

            if (string.IsNullOrWhiteSpace(sA))
            {
                sA = "0";
            }

            if (string.IsNullOrWhiteSpace(sB))
            {
                sB = "0";
            }

            int iA, iB;
            decimal rA, rB;

            // Both values must parse as int for the integer path; otherwise the decimal path runs.
            if (int.TryParse(sA, out iA) && int.TryParse(sB, out iB))
            {
                result = (iA - iB).ToString();
            }
            else if (decimal.TryParse(sA, out rA) && decimal.TryParse(sB, out rB))
            {
                result = (rA - rB).ToString();
            }
            else
            {
                throw new ArgumentException("Util.Subtract: Subtract cannot be performed as the values are not numeric: '{0}' - '{1}'".Formats(sA ?? "<null>", sB ?? "<null>"));
            }

            if (debugUtil) { Log.DebugFormat(@"Util.Subtract: '{0}' - '{1}' = {2}", sA ?? "<null>", sB ?? "<null>", result ?? "<null>"); }
            return result;
        }


        /// <summary>
        /// Multiplies with the general "G" format and no fixed number of decimal places.
        /// </summary>
        public static string Multiply(string sA, string sB)
        {
            return Multiply(sA, sB, null);
        }


        /// <summary>
        /// Multiplies two numeric strings; a valid integer sPlaces selects a fixed-point format
        /// with that many decimals, so "2.5" × "3" with places "2" gives "7.50". A blank, null or
        /// non-integer sPlaces keeps "G". Blank operands count as "0".
        /// </summary>
        public static string Multiply(string sA, string sB, string sPlaces)
        {
            if (debugUtil) { Log.DebugFormat(@"Util.Multiply: Multiplying string value '{0}' by '{1}'", sA ?? "<null>", sB ?? "<null>"); }
            string result = "0";
            string format = "G";

            int iP;
            if (!string.IsNullOrWhiteSpace(sPlaces))
            {
                if (int.TryParse(sPlaces, out iP))
                {
                    format = "F" + iP.ToString();
                }
            }

            if (string.IsNullOrWhiteSpace(sA))
            {
                sA = "0";
            }

            if (string.IsNullOrWhiteSpace(sB))
            {
                sB = "0";
            }

            int iA, iB;
            decimal rA, rB;

            if (int.TryParse(sA, out iA) && int.TryParse(sB, out iB))
            {
                // iA is cast to decimal before multiplying, so the product of two large ints is
                // computed in decimal rather than in int.
                result = ((decimal)iA * iB).ToString(format);
            }
            else if (decimal.TryParse(sA, out rA) && decimal.TryParse(sB, out rB))
            {
                result = (rA * rB).ToString(format);
            }
            else
            {
                throw new ArgumentException("Util.Multiply: Multiply cannot be performed as the values are not numeric: '{0}' - '{1}'".Formats(sA ?? "<null>", sB ?? "<null>"));
            }

            if (debugUtil) { Log.DebugFormat(@"Util.Multiply: '{0}' * '{1}' = {2}", sA ?? "<null>", sB ?? "<null>", result ?? "<null>"); }
            return result;
        }


        /// <summary>
        /// Returns sA × sB / 100 as a string, using the same blank-as-zero and parsing rules as
        /// Add; for example, "200" and "15" give "30".
        /// </summary>
        public static string Percent(string sA, string sB)
        {
            if (debugUtil) { Log.DebugFormat(@"Util.Percent: Multiplying string value '{0}' by '{1}' percent", sA ?? "<null>", sB ?? "<null>"); }
            string result = "0";

            if (string.IsNullOrWhiteSpace(sA))
            {
                sA = "0";
            }

            if (string.IsNullOrWhiteSpace(sB))
            {
                sB = "0";
            }

            int iA, iB;
            decimal rA, rB;

            if (int.TryParse(sA, out iA) && int.TryParse(sB, out iB))
            {
                // Working in decimal means a fractional result such as "3" and "50" gives "1.5"
                // instead of being cut to an integer.
                result = ((decimal)iA * iB / 100).ToString();
            }
            else if (decimal.TryParse(sA, out rA) && decimal.TryParse(sB, out rB))
            {
                result = (rA * rB / 100).ToString();
            }
            else
            {
                throw new ArgumentException("Util.Percent: Percent cannot be performed as the values are not numeric: '{0}' + '{1}'".Formats(sA ?? "<null>", sB ?? "<null>"));
            }

            if (debugUtil) { Log.DebugFormat(@"Util.Percent: '{0}' * '{1}' percent = {2}", sA ?? "<null>", sB ?? "<null>", result ?? "<null>"); }
            return result;
        }


        /// <summary>
        /// Divides with zero decimal places, so the result is rounded to a whole number: "10" / "3"
        /// gives "3".
        /// </summary>
        public static string Divide(string sA, string sB)
        {
            return Divide(sA, sB, "0");
        }


        /// <summary>
        /// Divides sA by sB in decimal and formats with "F{places}" when sPlaces is an integer, or
        /// "G" otherwise; "10" / "3" with places "2" gives "3.33". A blank divisor becomes "0", and
        /// dividing by zero throws DivideByZeroException.
        /// </summary>
        public static string Divide(string sA, string sB, string sPlaces)
        {
            if (debugUtil) { Log.DebugFormat(@"Util.Divide: Dividing string value '{0}' by '{1}' with {2} decimal places", sA ?? "<null>", sB ?? "<null>"); }
            string result = "0";
            string format = "G";

            int iP;
            if (!string.IsNullOrWhiteSpace(sPlaces))
            {
                if (int.TryParse(sPlaces, out iP))
                {
                    format = "F" + iP.ToString();
                }
            }

            if (string.IsNullOrWhiteSpace(sA))
            {
                sA = "0";
            }

            if (string.IsNullOrWhiteSpace(sB))
            {
                sB = "0";
            }

            int iA, iB;
            decimal rA, rB;

            if (int.TryParse(sA, out iA) && int.TryParse(sB, out iB))
            {
                if (debugUtil) { Log.Debug("Util.Divide: integers passed, performing decimal math"); }
                // Casting to decimal before dividing keeps the fraction; int division would turn 7
                // / 2 into 3 before any formatting.
                result = ((decimal)iA / iB).ToString(format);
            }
            else if (decimal.TryParse(sA, out rA) && decimal.TryParse(sB, out rB))
            {
                if (debugUtil) { Log.Debug("Util.Divide: decimals passed"); }
                result = (rA / rB).ToString(format);
            }
            else
            {
                throw new ArgumentException("Util.Divide: Divide cannot be performed as the values are not numeric: '{0}' - '{1}'".Formats(sA ?? "<null>", sB ?? "<null>"));
            }

            if (debugUtil) { Log.DebugFormat(@"Util.Divide: '{0}' / '{1}' = {2}", sA ?? "<null>", sB ?? "<null>", result ?? "<null>"); }
            return result;
        }
    }
}
