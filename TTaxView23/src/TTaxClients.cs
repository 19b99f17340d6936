/*
 * Keeps an ordered list of TTaxClient objects and converts the whole collection to and from
 * BinaryFormatter bytes, a stream, or Base64 text. The From methods build and return a new
 * collection rather than filling this one, and deserialization goes through a binder that accepts
 * only the listed types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Permissions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TTaxView23 {
    [Serializable()]
    public class TTaxClients : CollectionBase, IDisposable {
        public TTaxClients() {
        }

        /// <summary>
        /// Contains compares by Equals, which TTaxClient does not override, so only the same
        /// instance counts as a duplicate.
        /// </summary>
        public void Add(TTaxClient Client) {
            if (!List.Contains(Client))
                List.Add(Client);
        }

        /// <summary>
        /// The client is only checked for presence; the entry removed is the one at Index.
        /// </summary>
        public void Remove(int Index, TTaxClient Client) {
            if (List.Contains(Client))
                List.RemoveAt(Index);
        }

        public TTaxClient Item(int Index) {
            return (TTaxClient)List[Index];
        }

        public override string ToString() {
            return Convert.ToBase64String(ToBytes());
        }

        public byte[] ToBytes() {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            ms.Position = 0;
            bf.Serialize(ms, this);
            return ms.ToArray();
        }

        public MemoryStream ToStream() {
            return new MemoryStream(ToBytes());
        }

        /// <summary>
        /// Reverses ToString: Base64 text back to bytes, then FromStream.
        /// </summary>
        public TTaxClients FromString(string sSerialClients) {
            return FromStream(new MemoryStream(Convert.FromBase64String(sSerialClients)));
        }

        public TTaxClients FromBytes(byte[] oBytes) {
            return FromStream(new MemoryStream(oBytes));
        }

        public TTaxClients FromStream(MemoryStream oStream) {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new ClientsBinder();
            // Rewinds so the whole stream is read wherever the caller left its position.
            oStream.Position = 0;
            return (TTaxClients)bf.Deserialize(oStream);
        }

        private sealed class ClientsBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                // An unresolvable name gives null, which matches none of the types below and so
                // ends in the exception.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == typeof(TTaxClients) || type == typeof(TTaxClient) || type == typeof(modConstants.SysType)
                    || type == typeof(ArrayList) || type == typeof(object[]) || type == typeof(object))
                    return type;
                // Throwing here aborts the whole Deserialize call.
                throw new SerializationException("Unexpected type in client data: " + typeName);
            }
        }

        private bool disposed = false;

        private void Dispose(bool disposing) {
            if (!disposed) {
            }

            disposed = true;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
