using System;

namespace Common.Utils
{
    /// <summary>
    /// Provides utility methods for hexadecimal string and byte array conversions.
    /// </summary>
    public class HexUtils
    {
        /// <summary>
        /// Converts a byte array to a hexadecimal string.
        /// </summary>
        /// <param name="data">The byte array to convert.</param>
        /// <returns>The hexadecimal string representation of the byte array, or null if the input is null.</returns>
        public static string ToHexString(byte[] data)
        {
            if (data == null)
                return null;

            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// Converts a hexadecimal string to a byte array.
        /// </summary>
        /// <param name="data">The hexadecimal string to convert.</param>
        /// <returns>The byte array representation of the hexadecimal string, or null if the input is null or has an odd length.</returns>
        public static byte[] FromHexString(string data)
        {
            if (data == null || data.Length % 2 != 0)
                return null;

            byte[] bytes = new byte[data.Length / 2];

            for (int i = 0, j = 0; i < data.Length; i += 2, j++)
            {
                bytes[j] = Convert.ToByte(data.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// Compares two hexadecimal strings, applying a mask.
        /// </summary>
        /// <param name="data1">The first hexadecimal string to compare.</param>
        /// <param name="data2">The second hexadecimal string to compare.</param>
        /// <param name="mask">The mask to apply. If null, compares the strings directly.</param>
        /// <returns>True if the strings are equal under the given mask; otherwise, false.</returns>
        public static bool AreEqual(string data1, string data2, string mask = null)
        {
            if (mask == null)
                return data1 == data2;

            if (data1 != null && data2 != null && data1.Length == data2.Length && data1.Length == mask.Length && data1.Length % 2 == 0)
            {
                byte[] data1Bytes = FromHexString(data1);
                byte[] data2Bytes = FromHexString(data2);
                byte[] maskBytes = FromHexString(mask);

                for (int i = 0; i < maskBytes.Length; i++)
                {
                    if ((data1Bytes[i] & maskBytes[i]) != (data2Bytes[i] & maskBytes[i]))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }
    }
}
