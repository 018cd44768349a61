/*
 * Converts between bytes and standard or URL-safe Base64 text, and every method returns null for
 * null input. The URL-safe encoder maps '+' and '/' to '-' and '_' and drops '=' padding. Its
 * decoder restores that padding from the length before calling the standard decoder.
 */
using System;

namespace Common.Utils
{
    public static class Base64Utils
    {
        public static string Base64Encode(byte[]? data) => data == null ? null : Convert.ToBase64String(data, Base64FormattingOptions.None);

        public static string Base64UrlEncode(byte[]? data)
        {
            if (data != null)
            {
                var base64Text = Base64Encode(data);
                return base64Text.Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
            return null;
        }

        public static byte[] Base64Decode(string b64Data) => b64Data == null ? null : Convert.FromBase64String(b64Data);

        /// <summary>
        /// The bytes are read as UTF-8 Base64 text to decode, not as raw data to encode.
        /// </summary>
        public static byte[] Base64Decode(byte[]? b64Data) => b64Data == null ? null : Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(b64Data));

        public static byte[] Base64UrlDecode(string b64UrlData)
        {
            if (b64UrlData != null)
            {
                // Unpadded text of length 4n+2 needs "==" and 4n+3 needs "=", so "QQ" becomes
                // "QQ==". Length 4n+1 passes unchanged and the decoder throws FormatException.
                var paddedText = (b64UrlData.Length % 4) switch
                {
                    2 => b64UrlData + "==",
                    3 => b64UrlData + "=",
                    _ => b64UrlData
                };

                return Convert.FromBase64String(paddedText.Replace('-', '+').Replace('_', '/'));
            }
            return null;
        }
    }
}
