using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TSTaxView23
{
    [Serializable()]
    public class TSTaxClients : CollectionBase, IDisposable
    {
        /// <summary>Construct a new collection of tax clients</summary>
        public TSTaxClients()
        {
        }

        /// <summary>Add client to this collection</summary>
        /// <param name="Client">Client to add</param>
        public void Add(TSTaxClient Client)
        {
            // Duplicates are found by reference, since TSTaxClient does not override Equals.
            if (!List.Contains(Client))
            {
                List.Add(Client);
            }
        }

        /// <summary>Remove client from this collection</summary>
        /// <param name="Index">Index if known</param>
        /// <param name="Client">Client to remove</param>
        public void Remove(int Index, TSTaxClient Client)
        {
            // Removes whatever is at Index once Client is anywhere in the list; the two must agree
            // or a different client is removed.
            if (List.Contains(Client))
            {
                List.RemoveAt(Index);
            }
        }

        /// <summary>Retrieve the client at a given index</summary>
        /// <param name="Index">Index into collection</param>
        /// <returns>Client instance</returns>
        public TSTaxClient Item(int Index)
        {
            return (TSTaxClient)List[Index];
        }

        /// <summary>
        /// Convert class to string
        /// </summary>
        /// <returns>Base64 encoded string</returns>
        public override string ToString()
        {
            return Convert.ToBase64String(ToBytes());
        }

        /// <summary>
        /// Serialize collection to binary
        /// </summary>
        /// <returns>Binary class collection</returns>
        public byte[] ToBytes()
        {
            MemoryStream stream = new MemoryStream();
            BinaryFormatter oFormat = new BinaryFormatter();
            stream.Position = 0;
            oFormat.Serialize(stream, this);
            return stream.ToArray();
        }

        /// <summary>
        /// Convert the TSTaxClients to a MemoryStream
        /// </summary>
        /// <returns>TSTaxClients collection as stream</returns>
        public MemoryStream ToStream()
        {
            return new MemoryStream(ToBytes());
        }

        /// <summary>
        /// Convert the contents of the string to a TSTaxClients
        /// </summary>
        /// <param name="sSerialClients">Base64 encoded string of TSTaxClients</param>
        /// <returns>TSTaxClients collection</returns>
        public TSTaxClients FromString(string sSerialClients)
        {
            var oStream = new MemoryStream(Convert.FromBase64String(sSerialClients));
            return FromStream(oStream);
        }

        /// <summary>
        /// Convert binary class to TSTaxClients
        /// </summary>
        /// <param name="oBytes">Binary class</param>
        /// <returns>TSTaxClients</returns>
        public TSTaxClients FromBytes(byte[] oBytes)
        {
            var oStream = new MemoryStream(oBytes);
            return FromStream(oStream);
        }

        /// <summary>
        /// Convert MemoryStream to TSTaxClients
        /// </summary>
        /// <param name="oStream">Binary serialized TSTaxClients</param>
        /// <returns>TSTaxClients</returns>
        public TSTaxClients FromStream(MemoryStream oStream)
        {
            var oFormat = new BinaryFormatter();
            // The binder limits deserialized types to the ones listed, so any other type in the
            // stream throws SerializationException.
            oFormat.Binder = new ClientsBinder();
            oStream.Position = 0;
            TSTaxClients retVal = (TSTaxClients)oFormat.Deserialize(oStream);
            return retVal;
        }

        /// <summary>
        /// Allows only the types of a client collection to be deserialized
        /// </summary>
        private sealed class ClientsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type[] allowed = { typeof(TSTaxClients), typeof(TSTaxClient), typeof(modConstants.SysType), typeof(ArrayList), typeof(object[]) };
                foreach (Type oType in allowed)
                {
                    // Only the full type name is compared and the assembly name is not checked.
                    if (oType.FullName == typeName)
                        return oType;
                }
                throw new SerializationException("Unexpected type: " + typeName);
            }
        }

        private bool disposed;

        /// <summary>
        /// Clean up resources that this class references
        /// </summary>
        /// <param name="disposing">Flag to determine if managed resources should be released</param>
        /// <remarks>Not sure clean up is necessary but..Just in case.</remarks>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
            }

            this.disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
