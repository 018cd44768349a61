/*
 * Lets byte arrays act as dictionary keys or set members by content, where two nulls are equal and
 * non-null arrays match byte for byte in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Utils
{
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y)
        {
            if (x == null || y == null)
                return x == y;

            return x.SequenceEqual(y);
        }
        public int GetHashCode(byte[] obj)
        {
            if (obj == null)
                throw new ArgumentNullException("key");

            // Summing bytes makes equal contents hash alike but ignores order, so {1,2} and {2,1}
            // both hash to 3.
            return obj.Sum(b => b);
        }
    }
}
