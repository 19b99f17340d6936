// Stand-in for the EvlaVo decryptor library, which can't be had here. It keeps an archive's
// password in the archive's zip comment.
using ICSharpCode.SharpZipLib.Zip;

namespace TSDecrypt
{
    public static class TSDecryptor
    {
        /// <summary>Returns the archive's password, or null when it has none.</summary>
        public static string GetPassForZip(string zipFile)
        {
            using (ZipFile zip = new ZipFile(zipFile))
                return string.IsNullOrEmpty(zip.ZipFileComment) ? null : zip.ZipFileComment;
        }
    }
}
