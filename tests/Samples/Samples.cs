using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Tests
{
    /// <summary>
    /// Writes sample returns of each product in the form its view part reads, for the tests.
    /// </summary>
    public static class Samples
    {
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "samples-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        #region Drake
        /// <summary>
        /// A Drake file (*.D?3): a header record the parser skips, then one 1024-byte record per
        /// block: ID byte, pre-ID byte and a 1022-byte body, each encrypted so that DrakeDecrypt
        /// gives it back.
        /// </summary>
        public static void Drake(string path, params (int Id, int PreId, string Body)[] blocks)
        {
            var file = new MemoryStream();
            WriteDrakeRecord(file, 0, 0, "");
            foreach (var block in blocks)
                WriteDrakeRecord(file, block.Id, block.PreId, block.Body);
            File.WriteAllBytes(path, file.ToArray());
        }

        /// <summary>Body of the individual identity block 48: SSN at offset 1, names at 10, 31 and 228.</summary>
        public static string DrakeIndividual(string ssn, string first, string last, string spouse)
        {
            return " " + ssn.PadRight(9) + first.PadRight(20) + " " + last.PadRight(20) + new string(' ', 177) + spouse;
        }

        /// <summary>Body of the business identity block 4: EIN at offset 0, the name at 9.</summary>
        public static string DrakeBusiness(string ein, string name)
        {
            return ein.PadRight(9) + name;
        }

        private static void WriteDrakeRecord(Stream file, int id, int preId, string body)
        {
            byte[] buffer = new byte[1024];
            buffer[0] = (byte)id;
            buffer[1] = (byte)preId;
            // The parser reads the body from byte 2 to byte 1023.
            Ansi.GetBytes(body.PadRight(1022)).CopyTo(buffer, 2);
            // DrakeDecrypt's three passes undone in reverse order, with the same starting keys.
            for (int i = 0; i < 1022; i++)
            {
                int swapIndex = 7419457 % ((i + 1) * 47) % 1022;
                byte temp = buffer[i + 2];
                buffer[i + 2] = buffer[swapIndex + 2];
                buffer[swapIndex + 2] = temp;
                buffer[i + 2] ^= 131;
            }
            byte[] byteKey = new byte[14];
            for (int i = 0; i < 1022; i++)
            {
                byte plain = buffer[i + 2];
                buffer[i + 2] = (byte)(byteKey[i % 14] ^ plain);
                byteKey[i % 14] = (byte)((byteKey[i % 14] + plain) % 256);
            }
            int[] wordKey = new int[7];
            for (int i = 0; i < 511; i++)
            {
                int plain = buffer[(i + 1) * 2] | (buffer[(i + 1) * 2 + 1] << 8);
                int word = wordKey[i % 7] ^ plain;
                wordKey[i % 7] = (wordKey[i % 7] + plain) & 65535;
                buffer[(i + 1) * 2] = (byte)(word & 255);
                buffer[(i + 1) * 2 + 1] = (byte)(word >> 8);
            }
            file.Write(buffer, 0, buffer.Length);
        }
        #endregion

        /// <summary>
        /// A TaxWise return (3?*.*) as the TDecrypt stand-in keeps it: "FORM.N,FIELD|VALUE" lines.
        /// </summary>
        public static void TaxWise(string path, params string[] lines)
        {
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Ansi);
        }

        /// <summary>
        /// A ProSeries return (*.23?) as the PSDecryptor stand-in keeps it: the dump text, form
        /// header lines and tab-led "name,value" lines.
        /// </summary>
        public static void ProSeries(string path, params string[] lines)
        {
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Ansi);
        }

        /// <summary>
        /// An EvlaVo archive (*.23.IR_, *.C_*) holding one XML return file; with a password its
        /// entry is AES-encrypted and, as the TSDecrypt stand-in reads it, the password is the
        /// archive's comment. The entry is named return.xml unless told.
        /// </summary>
        public static void EvlaVo(string path, string xml, string password = null, string entryName = "return.xml")
        {
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                if (password != null)
                {
                    zip.Password = password;
                    zip.SetComment(password);
                }
                var entry = new ZipEntry(entryName);
                if (password != null)
                    entry.AESKeySize = 256;
                zip.PutNextEntry(entry);
                byte[] data = Encoding.UTF8.GetBytes(xml);
                zip.Write(data, 0, data.Length);
                zip.CloseEntry();
            }
        }
    }
}
