/*
 * Tests the small helpers in Common: base64 and base64url encoding, hex conversion and masked
 * comparison, the BinaryCache encoding, SecureString comparison and character checks, digit checks
 * and generation, and temporary files that delete themselves.
 */
using System.IO;
using Common.Models;
using Common.Utils;
using Xunit;

namespace Security.Tests.Common
{
    public class UtilsTests
    {
        [Fact]
        public void Base64Url_RoundTripsRestoringPaddingAndPassesNull()
        {
            // The bytes fb ff bf encode to +/+/ in plain base64, which base64url turns into -_-_.
            // A fourth byte would need two padding characters and a fifth byte one, and that
            // padding is dropped on encode and restored on decode.
            byte[] twoPads = { 0xfb, 0xff, 0xbf, 0x41 }, onePad = { 0xfb, 0xff, 0xbf, 0x41, 0x42 };
            Assert.Equal("-_-_QQ", Base64Utils.Base64UrlEncode(twoPads));
            Assert.Equal("-_-_QUI", Base64Utils.Base64UrlEncode(onePad));
            Assert.Equal(twoPads, Base64Utils.Base64UrlDecode("-_-_QQ"));
            Assert.Equal(onePad, Base64Utils.Base64UrlDecode("-_-_QUI"));
            Assert.Null(Base64Utils.Base64UrlEncode(null));
            Assert.Null(Base64Utils.Base64UrlDecode(null));
            Assert.Null(Base64Utils.Base64Encode(null));
            Assert.Null(Base64Utils.Base64Decode((string)null));
        }

        [Fact]
        public void Hex_RoundTripsRejectsOddLengthAndComparesUnderMask()
        {
            byte[] data = { 0x00, 0x1f, 0xa0, 0xff };
            Assert.Equal("001FA0FF", HexUtils.ToHexString(data));
            Assert.Equal(data, HexUtils.FromHexString("001fa0ff"));
            // An odd number of hex digits gives null.
            Assert.Null(HexUtils.FromHexString("ABC"));
            // Mask FFFE ignores the lowest bit, so 0x12 and 0x13 both become 0x12 and match. Under
            // FFFF they differ, and values of different lengths never match.
            Assert.True(HexUtils.AreEqual("3B12", "3B13", "FFFE"));
            Assert.False(HexUtils.AreEqual("3B12", "3B13", "FFFF"));
            Assert.False(HexUtils.AreEqual("3B12", "3B1200", "FFFE"));
        }

        [Fact]
        public void BinaryCache_KeysByContentThroughCborRoundTrip()
        {
            // Keys are byte arrays compared by content, so a new array with the same bytes still
            // finds the value after the cache is encoded and read back.
            var cache = new BinaryCache { [new byte[] { 1, 2 }] = new byte[] { 9 } };
            var decoded = new BinaryCache(cache.GetEncoded());
            Assert.Equal(new byte[] { 9 }, decoded[new byte[] { 1, 2 }]);
            Assert.False(decoded.ContainsKey(new byte[] { 2, 1 }));
        }

        [Fact]
        public void SecureStrings_CompareAndCheckCharacters()
        {
            Assert.True(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("1234"), StringUtils.ToSecureString("1234")));
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("12345"), StringUtils.ToSecureString("1234")));
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("1234"), StringUtils.ToSecureString("12345")));
            Assert.True(StringUtils.IsSecureStringEqual(null, null));
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("1234"), null));
            // Ł is U+0141 and A is U+0041, so their low bytes agree. The strings must still
            // differ, which requires comparing whole UTF-16 characters.
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("Łódź"), StringUtils.ToSecureString("Aódź")));
            Assert.True(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString("0189"), StringUtils.NumericalCharacters));
            Assert.False(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString("01a9"), StringUtils.NumericalCharacters));
            // İ is U+0130 and shares its low byte with '0', yet it must still be rejected.
            Assert.False(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString("01İ9"), StringUtils.NumericalCharacters));
            // An empty string does not count as containing only allowed characters.
            Assert.False(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString(""), StringUtils.NumericalCharacters));
        }

        [Fact]
        public void Digits_AreCheckedAndGenerated()
        {
            Assert.True(StringUtils.IsOnlyDigits("0189"));
            // '/' sits just below '0' in ASCII, which tests the lower edge of the digit range.
            Assert.False(StringUtils.IsOnlyDigits("01/9"));
            Assert.False(StringUtils.IsOnlyDigits(""));
            Assert.False(StringUtils.IsOnlyDigits(null));
            // The generated string must have the requested length and contain only digits.
            var numbers = StringUtils.GenerateRandomNumbers(12);
            Assert.Equal(12, numbers.Length);
            Assert.True(StringUtils.IsOnlyDigits(numbers));
        }

        [Fact]
        public void TemporaryFile_HoldsContentUntilDisposed()
        {
            string path;
            using (var file = TemporaryFile.CreateTemporaryFile(new byte[] { 1, 2, 3 }, ".bin"))
            {
                path = file.Path;
                Assert.EndsWith(".bin", path);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            }
            // Disposing the temporary file deletes it from disk.
            Assert.False(File.Exists(path));
        }
    }
}
