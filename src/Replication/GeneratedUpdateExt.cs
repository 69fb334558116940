/*
 * Immutable pair of a byte payload and a guid string, both set once in the constructor and exposed
 * read-only.
 */
using System;
using Server.Services;

namespace Server.Services.Replication
{
    public class GeneratedUpdateExt
    {
        private readonly byte[] data;
        private readonly string guid;
        public GeneratedUpdateExt(byte[] data, string guid)
        {
            this.data = data;
            this.guid = guid;
        }

        public byte[] Data { get { return data; } }
        public string Guid { get { return guid; } }
    }
}
