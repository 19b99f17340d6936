/*
 * Finds a system's return files under a root folder, turns each into a DTaxClient and gathers them
 * in a DTaxClients collection that can be serialized. Load builds the extension from the system
 * letter and the year's last digit, searches every subfolder, and hands each file to LoadFromFile.
 * LoadFromFile gets decrypted text from DTaxParse, keeps all of it as the client's View and reads
 * the ID and names from fixed columns of one record. ToXML later rebuilds that View into a
 * TAXRETURN document of forms and their data.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DTaxView23
{
	public class DTaxLoader23
	{
		
		
		public DTaxLoader23()
		{
		}
		
		/// <summary>
		/// Returns null when parsing throws or yields no text, because the exception is swallowed
		/// and sD stays empty. Otherwise the text is split into lines. A line not starting with a
		/// tab is a header such as "48.1" and sets aBlockID. The first tab line after a header
		/// whose leading number equals iStart supplies the fields, and the scan stops there.
		/// </summary>
		internal DTaxClient LoadFromFile(string DFile, modConstants.SysType WhichSystem)
		{
			DTaxClient alClient = default(DTaxClient);
			string sD = string.Empty;
			DTaxParse oD = new DTaxParse();
			try
			{
				sD = oD.Parse(DFile);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			if (Operators.CompareString(sD, "", false) != 0)
			{
				DTaxClient oClient = new DTaxClient();
				string[] aLines;
				string[] aBlockID = new string[]{
					""
				};
				// Record ID that holds the identity fields for each system; Partnership,
				// Corporation and SCorporation share the same one.
				int iStart = default(int);
				if (WhichSystem == modConstants.SysType.Individual)
				{
					iStart = 48;
				}
				else if (WhichSystem == modConstants.SysType.Fiduciary)
				{
					iStart = 43;
				}
				else
				{
					iStart = 4;
				}
				aLines = Strings.Split(sD, "\r\n", -1, CompareMethod.Binary);
				int loopTo = Information.UBound(aLines, 1);
				for (int i = 0; i <= loopTo; i++)
				{
					if (Operators.CompareString(Strings.Left(aLines[i], 1), "\t", false) != 0)
					{
						// Val reads only the leading digits, so a header "48-1.2" splits to "48-1"
						// and still matches an iStart of 48.
						aBlockID = aLines[i].Split(Conversions.ToCharArrayRankOne("."), System.StringSplitOptions.None);
					}
					else if ((Strings.Len(Strings.Join(aBlockID, "")) > 0) && Conversion.Val(aBlockID[0]) == iStart)
					{
						// SSN..
						if (WhichSystem == modConstants.SysType.Individual)
						{
							// Mid positions count from 1 and include the leading tab, so position
							// 3 is the second character after the tab.
							oClient.ID = Strings.Trim(Strings.Mid(aLines[i], 3, 9));
							oClient.LastName = Strings.Trim(Strings.Mid(aLines[i], 33, 20));
							oClient.TPFirstName = Strings.Trim(Strings.Mid(aLines[i], 12, 20));
							oClient.SPFirstName = Strings.Trim(Strings.Mid(aLines[i], 230, 20));
						}
						else if (WhichSystem == modConstants.SysType.Fiduciary)
						{
							// Here the ID starts right after the tab.
							oClient.ID = Strings.Trim(Strings.Mid(aLines[i], 2, 9));
							oClient.BusinessName = Strings.Trim(Strings.Mid(aLines[i], 11, 50));
						}
						else
						{
							oClient.ID = Strings.Trim(Strings.Mid(aLines[i], 2, 9));
							oClient.BusinessName = Strings.Trim(Strings.Mid(aLines[i], 11, 35));
						}
						break;
					}
				}
				// View keeps the whole parsed text even when no record matched, in which case the
				// ID and names stay null.
				oClient.View = sD;
				oClient.WhichSystem = WhichSystem;
				alClient = oClient;
			}
			return alClient;
		}
		
		/// <summary>
		/// Loads Individual files only; with sCurYear "23" the search pattern is "*.DI3".
		/// </summary>
		public DTaxClients Load(string DrakePath)
		{
			// Dropping a trailing backslash makes Substring(DrakePath.Length) start at the
			// separator before the subfolder names.
			if (Operators.CompareString(Strings.Right(DrakePath, 1), "\\", false) == 0)
			{
				DrakePath = Strings.Left(DrakePath, Strings.Len(DrakePath)-1);
			}
			string sType = "I";
			DTaxClients oClients = new DTaxClients();
			string[] aFile_PTIN = System.IO.Directory.GetFiles(DrakePath, "*.D" + sType + Strings.Right(modConstants.sCurYear, 1), System.IO.SearchOption.AllDirectories);
			int i;
			// Joining the names gives an empty string when no file was found, so the loop is
			// skipped.
			if (Strings.Len(Strings.Join(aFile_PTIN, "")) > 0)
			{
				int loopTo = Information.UBound(aFile_PTIN, 1);
				for (i = 0; i <= loopTo; i++)
				{
					// Any path below DrakePath containing "ARCHIVE" in any case is skipped; the
					// folders above it are not looked at.
					if (!aFile_PTIN[i].Substring(DrakePath.Length).ToUpper().Contains("ARCHIVE"))
					{
						// An exception from one file is swallowed so the remaining files still
						// load.
						try
						{
							if (Strings.Len(Strings.Trim(aFile_PTIN[i])) > 0)
							{
								// When LoadFromFile returns null, Add stores a null entry, at most
								// once because of its duplicate check.
								oClients.Add(this.LoadFromFile(aFile_PTIN[i], modConstants.SysType.Individual));
							}
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							ProjectData.ClearProjectError();
						}
					}
				}
			}
			return oClients;
		}
		/// <summary>
		/// Same search as the Individual overload, but the extension letter follows WhichSystem
		/// (Corporation gives "*.DC3"), and that system is passed on to LoadFromFile.
		/// </summary>
		public DTaxClients Load(string DrakePath, modConstants.SysType WhichSystem)
		{
			if (Operators.CompareString(Strings.Right(DrakePath, 1), "\\", false) == 0)
			{
				DrakePath = Strings.Left(DrakePath, Strings.Len(DrakePath)-1);
			}
			// A value outside the five cases keeps the "I" default.
			string sType = "I";
			switch (WhichSystem)
			{
				case modConstants.SysType.Individual:
					sType = "I";
					break;
				case modConstants.SysType.Fiduciary:
					sType = "F";
					break;
				case modConstants.SysType.Partnership:
					sType = "P";
					break;
				case modConstants.SysType.Corporation:
					sType = "C";
					break;
				case modConstants.SysType.SCorporation:
					sType = "S";
					break;
			}
			DTaxClients oClients = new DTaxClients();
			string[] aFile_PTIN = System.IO.Directory.GetFiles(DrakePath, "*.D" + sType + Strings.Right(modConstants.sCurYear, 1), System.IO.SearchOption.AllDirectories);
			int i;
			if (Strings.Len(Strings.Join(aFile_PTIN, "")) > 0)
			{
				int loopTo = Information.UBound(aFile_PTIN, 1);
				for (i = 0; i <= loopTo; i++)
				{
					if (!aFile_PTIN[i].Substring(DrakePath.Length).ToUpper().Contains("ARCHIVE"))
					{
						try
						{
							if (Strings.Len(Strings.Trim(aFile_PTIN[i])) > 0)
							{
								oClients.Add(this.LoadFromFile(aFile_PTIN[i], WhichSystem));
							}
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							ProjectData.ClearProjectError();
						}
					}
				}
			}
			return oClients;
		}
	}
	
	
	/// <summary>
	/// Serializable so that DTaxClients can write its items with BinaryFormatter; a new instance
	/// starts as Individual.
	/// </summary>
	[Serializable]
	public class DTaxClient
	{
		public DTaxClient()
		{
			_SysType = modConstants.SysType.Individual;
		}
		private string _TPFirstName;
		private string _TPMiddleName;
		private string _SPFirstName;
		private string _BusinessName;
		private string _LastName;
		private string _ID;
		/// <summary>
		/// Whole parsed text of the return, read by ToXML.
		/// </summary>
		private string _View;
		private modConstants.SysType _SysType;
		
		internal string View
		{
			get
			{
				return _View;
			}
			set
			{
				_View = value;
			}
		}
		
		public string BusinessName
		{
			get
			{
				return _BusinessName;
			}
			set
			{
				_BusinessName = value;
			}
		}
		public modConstants.SysType WhichSystem
		{
			get
			{
				return _SysType;
			}
			set
			{
				_SysType = value;
			}
		}
		public string TPFirstName
		{
			get
			{
				return _TPFirstName;
			}
			set
			{
				_TPFirstName = value;
			}
		}
		public string TPMiddleName
		{
			get
			{
				return _TPMiddleName;
			}
			set
			{
				_TPMiddleName = value;
			}
		}
		public string SPFirstName
		{
			get
			{
				return _SPFirstName;
			}
			set
			{
				_SPFirstName = value;
			}
		}
		public string LastName
		{
			get
			{
				return _LastName;
			}
			set
			{
				_LastName = value;
			}
		}
		public string ID
		{
			get
			{
				return _ID;
			}
			set
			{
				_ID = value;
			}
		}
		/// <summary>
		/// Builds a TAXRETURN element whose attributes depend on _SysType, then walks View line by
		/// line. A header with at least one dot starts a TAXFORM: "48-1.2" gives NAME "48-1" and
		/// INSTANCEMAJOR "2". Each later tab line is wrapped in CDATA as a FORMDATA child of the
		/// current form. A tab line before any header reaches a null oCurrForm; the exception is
		/// caught and that line is dropped. Returns null when the lines join to nothing.
		/// </summary>
		public string ToXML()
		{
			string sReturn = null;
			string[] aBlocks;
			XmlDocument oDoc = new XmlDocument();
			XmlElement oCurrForm = default(XmlElement);
			XmlElement oRoot = oDoc.CreateElement("TAXRETURN");
			switch (_SysType)
			{
				case modConstants.SysType.Individual:
					oRoot.SetAttribute("TPFIRSTNAME", TPFirstName);
					oRoot.SetAttribute("TPLASTNAME", LastName);
					oRoot.SetAttribute("SPFIRSTNAME", SPFirstName);
					oRoot.SetAttribute("TAXTYPE", "1040");
					break;
				case modConstants.SysType.Fiduciary:
					oRoot.SetAttribute("BUSINESSNAME", BusinessName);
					oRoot.SetAttribute("TAXTYPE", "1041");
					break;
				case modConstants.SysType.Partnership:
					oRoot.SetAttribute("BUSINESSNAME", BusinessName);
					oRoot.SetAttribute("TAXTYPE", "1065");
					break;
				case modConstants.SysType.Corporation:
					oRoot.SetAttribute("BUSINESSNAME", BusinessName);
					oRoot.SetAttribute("TAXTYPE", "1120");
					break;
				case modConstants.SysType.SCorporation:
					oRoot.SetAttribute("BUSINESSNAME", BusinessName);
					oRoot.SetAttribute("TAXTYPE", "1120S");
					break;
			}
			
			oRoot.SetAttribute("ID", ID);
			aBlocks = Strings.Split(_View, "\r\n", -1, CompareMethod.Binary);
			if (Strings.Len(Strings.Join(aBlocks, "")) > 0)
			{
				int loopTo = Information.UBound(aBlocks, 1);
				for (int i = 0; i <= loopTo; i++)
				{
					try
					{
					
						if (Strings.Len(aBlocks[i]) > 0)
						{
							if (Operators.CompareString(Strings.Left(aBlocks[i], 1), "\t", false) == 0)
							{
								XmlElement oFormData = oDoc.CreateElement("FORMDATA");
								XmlCDataSection oCData = oDoc.CreateCDataSection(aBlocks[i]);
								oFormData.AppendChild(oCData);
								oCurrForm.AppendChild(oFormData);
							}
							else
							{
								string[] aBlockID = aBlocks[i].Split(Conversions.ToCharArrayRankOne("."), System.StringSplitOptions.None);
								// Headers without a dot are ignored, so their data lines go to the
								// previous form.
								if (Information.UBound(aBlockID, 1)>=1)
								{
									oCurrForm = oDoc.CreateElement("TAXFORM");

									oCurrForm.SetAttribute("NAME", aBlockID[0]);
									oCurrForm.SetAttribute("INSTANCEMAJOR", aBlockID[1]);
									oRoot.AppendChild(oCurrForm);

								}
							}
						
						}
					}
					catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
				}
			
				oDoc.AppendChild(oRoot);
				var ms = new System.IO.MemoryStream();
				
                oDoc.Save(ms);
                // The saved bytes are read back as the UTF-8 that Save writes, its byte-order
                // mark dropped.
                sReturn = new System.IO.StreamReader(new System.IO.MemoryStream(ms.ToArray())).ReadToEnd();
			}
			
			return sReturn;
		}
	}
	
	
	
	[Serializable]
	public class DTaxClients : System.Collections.CollectionBase, IDisposable
	{
		public DTaxClients()
		{
			
		}
		
		/// <summary>
		/// Contains uses default equality, so only the same instance is rejected; two clients with
		/// equal IDs are both kept.
		/// </summary>
		public void Add(DTaxClient Client)
		{
			if (!List.Contains(Client))
			{
				List.Add(Client);
			}
		}
		/// <summary>
		/// Removes the entry at Index whenever Client is anywhere in the list, whether or not
		/// Client is the one at Index.
		/// </summary>
		public void Remove(int Index, DTaxClient Client)
		{
			if (List.Contains(Client))
			{
				List.RemoveAt(Index);
			}
		}
		
		public DTaxClient Item(int Index)
		{
			return (DTaxClient)List[Index];
		}
		
		/// <summary>
		/// Base64 of ToBytes, which FromString reverses.
		/// </summary>
		public override string ToString()
		{
			return Convert.ToBase64String(this.ToBytes());
		}
		/// <summary>
		/// Serializes the whole collection, items included, with BinaryFormatter.
		/// </summary>
		public byte[] ToBytes()
		{
			//convert it to a byte array.
			MemoryStream ms = new MemoryStream();
			BinaryFormatter bf = new BinaryFormatter();
			ms.Position = 0L;
			bf.Serialize(ms, this);
			return ms.ToArray();
		}
		
		public MemoryStream ToStream()
		{
			return new MemoryStream(this.ToBytes());
		}
		/// <summary>
		/// The From methods ignore this instance and return a new collection read from the data.
		/// </summary>
		public DTaxClients FromString(string sSerialClients)
		{
			return FromStream(new MemoryStream(Convert.FromBase64String(sSerialClients)));
		}
		public DTaxClients FromBytes(byte[] oBytes)
		{
			return FromStream(new MemoryStream(oBytes));
		}
		public DTaxClients FromStream(MemoryStream oStream)
		{
			BinaryFormatter bf = new BinaryFormatter();
			bf.Binder = new ClientsBinder();
			// Rewinding lets a stream that was just written be read from its start.
			oStream.Position = 0L;
			return (DTaxClients)bf.Deserialize(oStream);
		}
		
		// Only the client list types may be read back from a stream.
		private sealed class ClientsBinder : SerializationBinder
		{
			/// <summary>
			/// Resolves the type without throwing and returns it only when it is one of the six
			/// listed types. Any other type, including a name that does not resolve, throws
			/// SerializationException and stops deserialization.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type oType = Type.GetType(typeName + ", " + assemblyName, false);
				if (oType == typeof(DTaxClients) || oType == typeof(DTaxClient) || oType == typeof(modConstants.SysType) || oType == typeof(System.Collections.ArrayList) || oType == typeof(object[]) || oType == typeof(string))
				{
					return oType;
				}
				throw new SerializationException("Unexpected type in client data: " + typeName);
			}
		}
		
		// To detect redundant calls
		private bool disposed = false;
		/// <summary>
		/// No resources are held, so this only records the disposed flag.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					// Dispose state (managed) object
				}
			}
			//note disposing has been done.
			disposed = true;
		}
		public void Dispose()
		{
			// Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
