using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using Xunit;

namespace Ixdalin.OSSSO.Tests
{
    public class OsdpFrameTests
    {
        [Fact]
        public void CrcIsAugCcitt()
        {
            Assert.Equal(0xE5CC, OsdpFrame.ComputeCrc(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public async Task FrameRoundTrips()
        {
            var bytes = new OsdpFrame(0x81, 2, OsdpCode.Raw, new byte[] { 0, 0, 16, 0, 0xAB, 0xCD }).ToBytes();
            var crc = OsdpFrame.ComputeCrc(bytes.AsSpan(0, 12));
            Assert.Equal(new byte[] { 0x53, 0x81, 14, 0, 0x06, 0x50, 0, 0, 16, 0, 0xAB, 0xCD, (byte)crc, (byte)(crc >> 8) }, bytes);

            // Leading garbage is skipped up to the SOM.
            var frame = await OsdpFrame.ReadAsync(new MemoryStream(new byte[] { 0xFF, 0x00 }.Concat(bytes).ToArray()), CancellationToken.None);
            Assert.Equal((0x81, 2, OsdpCode.Raw), (frame.Address, frame.Sequence, frame.Code));
            Assert.Equal(new byte[] { 0, 0, 16, 0, 0xAB, 0xCD }, frame.Data);
        }

        [Theory]
        [InlineData(0)]     // SOM
        [InlineData(2)]     // length
        [InlineData(10)]    // data, so the CRC no longer matches
        [InlineData(13)]    // CRC
        public void CorruptFrameIsRejected(int index)
        {
            var bytes = new OsdpFrame(0x01, 1, OsdpCode.Poll, new byte[] { 1, 2, 3, 4, 5, 6 }).ToBytes();
            bytes[index] ^= 0x01;
            Assert.Throws<FormatException>(() => OsdpFrame.Parse(bytes));
        }
    }
}
