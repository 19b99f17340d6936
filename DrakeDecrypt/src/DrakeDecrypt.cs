/*
 * Decodes a buffer in place in three passes over bytes 2 through 1023, leaving the first two bytes
 * untouched. It runs a word-level rolling XOR with seven keys, then a byte-level rolling XOR with
 * fourteen keys, then a backward XOR-and-swap pass. Each XOR pass updates its key slot by adding
 * the decoded value, so each output depends on earlier outputs in the same slot.
 */
namespace DrakeDecrypt
{
    public class DrakeDecrypt
    {
        public void Decrypt(byte[] buffer)
        {
            byte[] byteKey = new byte[] {
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00,
				0x00
			};
            int[] wordKey = new int[] {
				0,
				0,
				0,
				0,
				0,
				0,
				0
			};
            for (int i = 0; i < 511; i++)
            {
                int keyIndex = i % 7;
                try
                {
                    // Reads word i as a little-endian pair at offset (i + 1) * 2, so the 511 words
                    // cover offsets 2 through 1023.
                    int word = buffer[(i + 1) * 2] | (buffer[(i + 1) * 2 + 1] << 8);
                    int key = wordKey[keyIndex];
                    int decoded = key ^ word;
                    int nextKey = key + decoded;
                    // Masking keeps the key within 16 bits.
                    nextKey &= 65535;
                    wordKey[keyIndex] = nextKey;
                    buffer[(i + 1) * 2] = (byte)(decoded & 255);
                    buffer[(i + 1) * 2 + 1] = (byte)(decoded >> 8);
                }
                catch
                {
                }
            }
            for (int i = 0; i < 1022; i++)
            {
                int keyIndex = i % 14;
                byte encoded = buffer[i + 2];
                byte key = byteKey[keyIndex];
                byte decoded = (byte)(key ^ encoded);
                int nextKey = (key + decoded) % 256;
                byteKey[keyIndex] = (byte)nextKey;
                buffer[i + 2] = decoded;
            }
            // Runs backwards to undo a front-to-back shuffle; each step XORs, then swaps. Example:
            // i = 0 gives 7419457 % 47 = 37, swapping bytes 2 and 39.
            for (int i = 1021; i >= 0; i--)
            {
                buffer[i + 2] ^= 131;
                int swapIndex = (i + 1) * 47;
                // For i = 1021 this gives 7419457 % 48034 = 22221, then 22221 % 1022 = 759,
                // swapping bytes 1023 and 761.
                swapIndex = 7419457 % swapIndex;
                swapIndex %= 1022;
                byte temp = buffer[i + 2];
                buffer[i + 2] = buffer[swapIndex + 2];
                buffer[swapIndex + 2] = temp;
            }
        }
    }
}
