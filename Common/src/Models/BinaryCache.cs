/*
 * Dictionary keyed by byte arrays that saves to and loads from a CBOR map of byte strings. The
 * base dictionary is given a ByteArrayComparer, so lookups do not rely on the default reference
 * identity of arrays. GetEncoded writes every entry, and the byte[] constructor reads them back.
 */
using System.Collections.Generic;
using System.IO;
using Common.Utils;
using PeterO.Cbor;

namespace Common.Models
{
    public class BinaryCache : Dictionary<byte[], byte[]>
    {
        public BinaryCache() : base(new ByteArrayComparer()) { }

        public BinaryCache(byte[] encoded) : base(new ByteArrayComparer())
        {
            using (MemoryStream ms = new MemoryStream(encoded))
            {
                CBORObject cbor = CBORObject.Read(ms);
                foreach (var entry in cbor.Entries)
                {
                    this.Add(entry.Key.GetByteString(), entry.Value.GetByteString());
                }
            }
        }

        public byte[] GetEncoded()
        {
            var cbor = CBORObject.NewMap();
            foreach (var entry in this)
            {
                cbor.Add(entry.Key, entry.Value);
            }

            return cbor.EncodeToBytes();
        }
    }
}
