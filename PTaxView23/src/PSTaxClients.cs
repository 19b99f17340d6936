/*
 * Keeps a list of clients without repeating the same object, and converts the whole list to and
 * from binary form as bytes, a Base64 string or a memory stream. Each To method serializes this
 * object with BinaryFormatter. Each From method deserializes a new collection and leaves the
 * instance it is called on unchanged, using a binder that admits only the collection, client, enum
 * and ArrayList types. Dispose only marks the object as disposed.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using System.IO;

using Microsoft.VisualBasic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace PTaxView23
{
    [Serializable()]
    public class PSTaxClients : System.Collections.CollectionBase, IDisposable
    {
        /// <summary>
        /// Contains uses Equals, which PSTaxClient does not override, so the same object is added
        /// once while two separate clients with equal values are both kept. A null client passes
        /// Contains, but CollectionBase validation rejects it with ArgumentNullException.
        /// </summary>
        public void Add(PSTaxClient Client)
        {
            if (!List.Contains(Client))
            {
                this.List.Add(Client);
            }
        }

        /// <summary>
        /// Client only gates the call: the entry removed is the one at Index, whichever client sits
        /// there.
        /// </summary>
        public void Remove(int Index, PSTaxClient Client)
        {
            if (List.Contains(Client))
            {
                List.RemoveAt(Index);
            }
        }

        public PSTaxClient Item(int Index)
        {
            return (PSTaxClient)List[Index];
        }

        public override string ToString()
        {
            return Convert.ToBase64String(ToBytes());            
        }
        public Byte[] ToBytes()
        {
            MemoryStream oStreamMsg = new MemoryStream();
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter oBF = new BinaryFormatter();

            oStreamMsg.Position = 0;
            oBF.Serialize(oStreamMsg, this);

            return oStreamMsg.ToArray();
        }

        public MemoryStream ToStream()
        {
            return new MemoryStream(ToBytes());
        }

        public PSTaxClients FromString(string sSerialClients)
        {
            return FromStream(new MemoryStream(System.Convert.FromBase64String(sSerialClients)));
        }

        public PSTaxClients FromBytes(byte[] oBytes)
        {
            return FromStream(new MemoryStream(oBytes));
        }

        /// <summary>
        /// Position is reset so that a stream already read or written to its end is deserialized
        /// from its start.
        /// </summary>
        public PSTaxClients FromStream(MemoryStream oStream)
        {
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            bf.Binder = new ClientsBinder();

            oStream.Position = 0;

            return (PSTaxClients)bf.Deserialize(oStream);
        }

        private sealed class ClientsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // ArrayList is admitted because CollectionBase keeps its items in an inner
                // ArrayList that is serialized with it. assemblyName is ignored; only the full
                // type name is matched.
                Type[] allowed = { typeof(PSTaxClients), typeof(PSTaxClient), typeof(Module1.SysType), typeof(ArrayList) };
                foreach (Type t in allowed)
                {
                    if (t.FullName == typeName)
                    {
                        return t;
                    }
                }
                throw new SerializationException("Unexpected type: " + typeName);
            }
        }

        #region  IDisposable Support

        // To detect redundant calls
        private bool disposed;

        public PSTaxClients()
        {
        }

        #region "IDisposable Support"
        // This code added by Visual Basic to correctly implement the disposable pattern.
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
            }
            this.disposed = true;
        }

        // This code added by Visual Basic to correctly implement the disposable pattern.
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #endregion

    }
}
