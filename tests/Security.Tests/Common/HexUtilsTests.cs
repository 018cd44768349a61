using Common.Utils;
using Xunit;

namespace Security.Tests.Common
{
    public class HexUtilsTests
    {
        [Fact]
        public void RoundTrip()
        {
            byte[] data = { 0x00, 0x1f, 0xa0, 0xff };
            Assert.Equal(data, HexUtils.FromHexString(HexUtils.ToHexString(data)));
        }
    }
}
