/*
 * Helpers for SecureString contents, digit strings and random digit codes. The core is
 * ProcessSecureString, which copies a SecureString to an unmanaged BSTR and encodes it as UTF-8
 * into a pinned managed array. It passes that array to a callback and zeroes both copies
 * afterwards. IsSecureStringEqual and SecureStringContainsOnly run their checks inside that
 * callback, so the plaintext exists only while the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Org.BouncyCastle.Security;

namespace Common.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Digit set meant as the allowedCharacters argument of SecureStringContainsOnly.
        /// </summary>
        public static readonly List<char> NumericalCharacters =
            new List<char> {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9'};

        [DllImport("kernel32.dll", EntryPoint = "ZeroMemory")]
        private static extern void ZeroMemory(IntPtr dst, UIntPtr length);

        /// <summary>
        /// Nests two ProcessSecureString calls so that both plaintexts are available at once, then
        /// compares their UTF-8 bytes.
        /// </summary>
        public static bool IsSecureStringEqual(SecureString s1, SecureString s2)
        {
            if (s1 != null && s2 != null)
            {
                return ProcessSecureString(s1, bs1 =>
                {
                    return ProcessSecureString(s2, bs2 =>
                    {
                        bool lengthsEqual = bs1.Length == bs2.Length;

                        bool valuesEqual = true;
                        // We want to do the compare in a fixed amount of time to mitigate side-channel attacks.
                        // Always do the comparison on the number of characters in s1, even if there are fewer in s2.
                        for (int i = 0; i < bs1.Length; i++)
                        {
                            // The loop always runs over all of bs1 and never exits early, and
                            // indexes past the end of bs2 count as a mismatch. For example, "1234"
                            // against "12" runs four iterations and fails on both length and
                            // values.
                            if (bs2.Length <= i || bs1[i] != bs2[i])
                            {
                                valuesEqual = false;
                            }
                        }
                        return lengthsEqual && valuesEqual;
                    });
                });
            }

            // Reached only when at least one string is null: two nulls are equal, and one null is
            // not.
            return s1 == null && s2 == null;
        }

        /// <summary>
        /// Returns false for null or empty input. Each UTF-8 byte is cast to char and looked up, so
        /// with NumericalCharacters "0451" passes and "04a1" fails at 'a'.
        /// </summary>
        public static bool SecureStringContainsOnly(SecureString s, List<char> allowedCharacters)
        {
            if (s == null || s.Length == 0)
                return false;

            return ProcessSecureString(s,
                bs =>
                {
                    if (bs != null && bs.Length > 0)
                    {
                        for (int i = 0; i < bs.Length; i++)
                        {
                            if (!allowedCharacters.Contains((char) bs[i]))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        throw new FormatException("Invalid bytes in SecureString");
                    }
                    return true;
                });
        }

        /// <summary>
        /// Extension method that copies the string character by character; the caller owns the
        /// returned SecureString and should dispose it.
        /// </summary>
        public static SecureString ToSecureString(this string s)
        {
            SecureString secureString = new SecureString();

            foreach (char c in s)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        /// <summary>
        /// Decrypts the secure string and stores the data as a byte array for further processing.
        /// The byte array is cleared after executing the function.
        /// </summary>
        /// <typeparam name="T">The function return type.</typeparam>
        /// <param name="s">The secrure string to process.</param>
        /// <param name="func">Function taking the decrypted secure string as a byte array for processing.</param>
        /// <returns>The return value of the function.</returns>
        public static T ProcessSecureString<T>(SecureString s, Func<byte[], T> func)
        {
            IntPtr sBStr = IntPtr.Zero;
            byte[] decryptedBytes = null;
            System.Runtime.InteropServices.GCHandle byteHandle = new System.Runtime.InteropServices.GCHandle();
            try
            {
                // The BSTR is an unmanaged UTF-16 copy of the secret; the finally block zeroes and
                // frees it.
                sBStr = Marshal.SecureStringToBSTR(s);
                unsafe
                {
                    var sPtr = (char*) sBStr.ToPointer();

                    decryptedBytes = new byte[Encoding.UTF8.GetByteCount(sPtr, s.Length)];
                    // Pinning keeps the garbage collector from moving the array and leaving copies
                    // of the plaintext behind that are never zeroed.
                    byteHandle =
                        System.Runtime.InteropServices.GCHandle.Alloc(decryptedBytes,
                            System.Runtime.InteropServices.GCHandleType.Pinned);
                    Encoding.UTF8.GetBytes(sPtr, s.Length, (byte*) byteHandle.AddrOfPinnedObject(), decryptedBytes.Length);

                    // The array is zeroed as soon as func returns or throws, so func must not keep
                    // a reference to it or return it.
                    return func(decryptedBytes);
                }
            }
            finally
            {
                if (decryptedBytes != null)
                {
                    for (int i = 0; i < decryptedBytes.Length; i++)
                        decryptedBytes[i] = 0;
                }
                byteHandle.Free();

                if (sBStr != IntPtr.Zero)
                {
                    for (int i = 0; i < s.Length; i++)
                        Marshal.WriteByte(sBStr, i, 0);
                    Marshal.ZeroFreeBSTR(sBStr);
                }
            }
        }

        /// <summary>
        /// Decrypts the secure string and stores the data as a byte array for further processing.
        /// The byte array is cleared after executing the function.
        /// </summary>
        /// <param name="s">The secrure string to process.</param>
        /// <param name="func">Function taking the decrypted secure string as a byte array for processing.</param>
        public static void ProcessSecureString(SecureString s, Action<byte[]> func)
        {
            IntPtr sBStr = IntPtr.Zero;
            byte[] decryptedBytes = null;
            System.Runtime.InteropServices.GCHandle byteHandle = new System.Runtime.InteropServices.GCHandle();
            try
            {
                sBStr = Marshal.SecureStringToBSTR(s);
                unsafe
                {
                    var sPtr = (char*) sBStr.ToPointer();

                    decryptedBytes = new byte[Encoding.UTF8.GetByteCount(sPtr, s.Length)];
                    byteHandle =
                        System.Runtime.InteropServices.GCHandle.Alloc(decryptedBytes,
                            System.Runtime.InteropServices.GCHandleType.Pinned);
                    Encoding.UTF8.GetBytes(sPtr, s.Length, (byte*) byteHandle.AddrOfPinnedObject(), decryptedBytes.Length);

                    // Same steps as the generic overload, for callbacks that return no result.
                    func(decryptedBytes);
                }
            }
            finally
            {
                if (decryptedBytes != null)
                {
                    for (int i = 0; i < decryptedBytes.Length; i++)
                        decryptedBytes[i] = 0;
                }

                byteHandle.Free();

                if (sBStr != IntPtr.Zero)
                {
                    for (int i = 0; i < s.Length; i++)
                        Marshal.WriteByte(sBStr, i, 0);
                    Marshal.ZeroFreeBSTR(sBStr);
                }
            }
        }

        public static bool IsOnlyDigits(string s)
        {
            if (s != null && s.Length > 0)
            {
                bool allIsNumbers = true;
                if (s.Length > 0)
                {
                    foreach (char c in s)
                    {
                        // Accepts only the ASCII characters '0' through '9', so other Unicode
                        // digits fail; null or empty input returns false.
                        if (c < 48 || c > 57)
                        {
                            allIsNumbers = false;
                            break;
                        }
                    }
                }

                return allIsNumbers;
            }

            return false;
        }

        /// <summary>
        /// Builds a string of length decimal digits, each drawn independently from SecureRandom; a
        /// zero or negative length gives an empty string. Leading zeros are kept, for example
        /// "047193" for length 6.
        /// </summary>
        public static string GenerateRandomNumbers(int length)
        {
            StringBuilder  builder = new StringBuilder();
            Random         random  = new SecureRandom();
           
            for (int i = 0; i < length; i++)
            {
                builder.Append(random.Next(10));
            }

            return builder.ToString();
        }
    }
}
