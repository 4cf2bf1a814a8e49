/*
 * Checks that OtaSystemInfo decodes a 14-byte and an 18-byte payload, each with its own field
 * order, and rejects a 17-byte one.
 */
using System;
using Xunit;

namespace Weltavia.OTA.Library.Tests
{
    /// <summary>
    /// Decoding of the system info characteristic.
    /// </summary>
    public class OtaSystemInfoTests
    {
        [Fact]
        public void BothLayoutsAreDecodedAndOtherLengthsRejected()
        {
            // In 14 bytes, little-endian bytes 6-7 give chip id 0x0495, bytes 8-9 give revision
            // 0x2000, and bytes 10-13 give the unique id.
            var shortInfo = new OtaSystemInfo(new byte[] { 1, 0, 2, 3, 0xEE, 0xEE, 0x95, 0x04, 0x00, 0x20, 0x78, 0x56, 0x34, 0x12 });
            Assert.Equal(0x0495, shortInfo.ChipId);
            Assert.Equal(0x2000, shortInfo.ChipRevision);
            Assert.Equal(0x12345678u, shortInfo.DeviceUniqueId);
            Assert.Null(shortInfo.WirelessStackVersion);

            // In 18 bytes, the unique id comes first at bytes 4-7, followed by chip id, revision
            // and two three-byte versions.
            var longInfo = new OtaSystemInfo(new byte[] { 1, 1, 2, 3, 0x78, 0x56, 0x34, 0x12, 0x95, 0x04, 0x00, 0x20, 1, 17, 0, 1, 2, 3 });
            Assert.Equal(1, longInfo.OtaVersionMinor);
            Assert.Equal(0x12345678u, longInfo.DeviceUniqueId);
            Assert.Equal(0x0495, longInfo.ChipId);
            Assert.Equal(0x2000, longInfo.ChipRevision);
            Assert.Equal("1.17.0", longInfo.WirelessStackVersion.ToString());
            Assert.Equal("1.2.3", longInfo.FusVersion.ToString());

            // Assert.Throws passes only if the thrown type is exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => new OtaSystemInfo(new byte[17]));
        }
    }
}
