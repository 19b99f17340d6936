using System.Text;

namespace ConverterUtil
{
    /// <summary>
    /// An encoding of one byte per character: each character gives its low byte, each byte the
    /// character of that code.
    /// </summary>
    public class BinaryEncoding : Encoding
    {
        /// <summary>
        /// One byte per character.
        /// </summary>
        public override int GetByteCount(char[] chars, int index, int count)
        {
            return count;
        }

        /// <summary>
        /// Writes the low byte of each character.
        /// </summary>
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            for (int i = 0; i < charCount; i++)
            {
                bytes[byteIndex + i] = (byte)chars[charIndex + i];
            }

            return charCount;
        }

        /// <summary>
        /// One character per byte.
        /// </summary>
        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return count;
        }

        /// <summary>
        /// Writes the character of each byte's code.
        /// </summary>
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            for (int i = 0; i < byteCount; i++)
            {
                chars[charIndex + i] = (char)bytes[byteIndex + i];
            }

            return byteCount;
        }

        /// <summary>
        /// One byte per character.
        /// </summary>
        public override int GetMaxByteCount(int charCount)
        {
            return charCount;
        }

        /// <summary>
        /// One character per byte.
        /// </summary>
        public override int GetMaxCharCount(int byteCount)
        {
            return byteCount;
        }
    }
}
