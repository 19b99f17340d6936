// Stand-in for the ProSeries decryptor library, which can't be had here. Its return files are
// stored already decrypted and already in the dump form that PSTaxLoader23 reads.
using System.IO;

namespace PSDecryptor
{
    public static class psDecrypt
    {
        /// <summary>Copies src to dst; 0 on success, nonzero on failure.</summary>
        public static int Decrypt(string src, string dst)
        {
            try
            {
                File.Copy(src, dst, true);
                return 0;
            }
            catch (IOException)
            {
                return 1;
            }
            catch (System.UnauthorizedAccessException)
            {
                return 2;
            }
        }
    }

    public static class psParser2023
    {
        /// <summary>Returns the dump text of a decrypted return file.</summary>
        public static string ParseToDumpFile(string file)
        {
            return File.ReadAllText(file, System.Text.Encoding.GetEncoding(1252));
        }
    }
}
