/*
 * Reads an encrypted file as Windows-1252 text, cuts it into 1024-character records, decrypts each
 * and joins runs of records into blocks. Each record starts with two ID characters: a nonzero
 * first one begins a block, and records whose first one is zero continue it. For each block, the
 * output is a header "ID.n" or "ID-pre.n" followed by a tab-prefixed line of the joined data.
 */
using System;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DTaxView23
{
	// Based on Drake's Tax Decrypt...
	internal class DTaxParse
	{
		private struct ByteArray
		{
			public byte[] data;
			public string DataBlock
			{
					get
					{
					return System.Text.Encoding.GetEncoding(1252).GetString(this.data);
					}
					
					
					
			}
			
			public void Init()
			{
				this.data = new byte[BLOCK_SIZE];
			}
		}
		
		
		private const int BLOCK_SIZE = 1022;
		
		public string Parse(string sFileName)
		{
			int ub;
			int iBlockId = default;
			int iPreId = default;
			ByteArray[] baRecords;
			int nRead;
			int i;
			int b;
			int j;
			string[] sBlocks = new string[1000];
			string[] sParts;
			string[] cBlkID;
			string sTemp;
			string s = System.IO.File.ReadAllText(sFileName,System.Text.Encoding.GetEncoding(1252));

			// Number of blocks in file...
			nRead = (int)Math.Round(Strings.Len(s) / (double)(BLOCK_SIZE+2));
			ub = nRead - 1;
			baRecords = new ByteArray[ub+1];
			cBlkID = new string[ub+1];
			for (i = 1; i <= nRead; i++)
			{
				sTemp = Strings.Mid(s,(i-1)*1024+1, 1024);
				// IDs are taken from the raw text before decryption.
				cBlkID[i - 1] = Strings.Left(sTemp, 2);
				baRecords[i - 1].data = System.Text.Encoding.GetEncoding(1252).GetBytes(sTemp);
			}
			
			// Decrypt
			for (i = 1; i <= nRead; i++)
			{
				DrakeDecrypt.DrakeDecrypt oDecrypt = new DrakeDecrypt.DrakeDecrypt();
				oDecrypt.Decrypt(baRecords[i - 1].data);
			}
			StringBuilder oSB = new StringBuilder();
			
			i = 1;
			// Scanning starts at index 1, so the first record is never output.
			while (i <= ub)
			{
				iBlockId = -1;
				b = 0;
				if (Strings.Asc(Strings.Left(cBlkID[i], 1)) != 0)
				{
					sParts = null;
					while (true)
					{
						string sTempBlock = "";
						// Suck it up...
						for (j = 1; j <= BLOCK_SIZE + 2; j++)
						{
							sTempBlock += Conversions.ToString(Strings.Chr(Conversions.ToInteger(baRecords[i].data[j - 1])));
						}
						
						sParts = (string[])Utils.CopyArray(sParts, new string[b+1]);

						sTempBlock = sTempBlock.Substring(2);
						sParts[b] = sTempBlock;
						b = b + 1;
						
						if (iBlockId == -1)
						{
							iBlockId = Strings.Asc(Strings.Left(cBlkID[i], 1));
						}
						// Overwritten for each record, so iPreId comes from the last record of the
						// run.
						iPreId = Strings.Asc(Strings.Mid(cBlkID[i], 2, 1));
						i = i + 1;
						if (i > ub || !(Strings.Asc(Strings.Left(cBlkID[i], 1)) == 0 & i <= ub))
						{ break; }
					}

					
                    // sBlocks counts how often each block ID has occurred, so the second block
                    // with ID 48 gets the header "48.2".
                    sBlocks[iBlockId] = Convert.ToString(Conversion.Val(sBlocks[iBlockId])+1);
					if (iPreId == 0)
					{
						oSB.Append(Strings.Trim(Conversion.Str(iBlockId)) + "." + sBlocks[iBlockId] + "\r\n");
						oSB.Append("\t" + Strings.Join(sParts, null) + "\r\n");
					}
					else
					{
                        oSB.Append(Strings.Trim(Conversion.Str(iBlockId)) + "-" + iPreId.ToString() + "." + sBlocks[iBlockId] + "\r\n");
						oSB.Append("\t" + Strings.Join(sParts, null) + "\r\n");
					}
				}
				else
				{
					i = i + 1;
				}
			}
			
			return oSB.ToString();
		}
	}
}
