using System;
using Arendi.DotNETLibrary.Utility;

namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Represents the decoded system info characteristic (custom implementation only).
    /// </summary>
    public class OtaSystemInfo
    {
        /// <summary>
        /// Gets the OTA service version major.
        /// </summary>
        /// <value>The major version.</value>
        public byte OtaVersionMajor { get; }

        /// <summary>
        /// Gets the OTA service version minor.
        /// </summary>
        /// <value>The minor version.</value>
        public byte OtaVersionMinor { get; }

        /// <summary>
        /// Gets the device series.
        /// </summary>
        /// <value>The device series.</value>
        public byte DeviceSeries { get; }

        /// <summary>
        /// Gets the device variant.
        /// </summary>
        /// <value>The device variant.</value>
        public byte DeviceVariant { get; }

        /// <summary>
        /// Gets the device unique ID.
        /// </summary>
        /// <value>The device unique ID.</value>
        public uint DeviceUniqueId { get; }

        /// <summary>
        /// Gets the chip ID.
        /// </summary>
        /// <value>The chip ID.</value>
        public ushort ChipId { get; }

        /// <summary>
        /// Gets the chip revision.
        /// </summary>
        /// <value>The chip revision.</value>
        public ushort ChipRevision { get; }

        public OtaWirelessStackVersion WirelessStackVersion { get; }

        public OtaFusVersion FusVersion { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Weltavia.OTA.Library.OtaSystemInfo"/> class.
        /// </summary>
        /// <param name="data">The raw system info data.</param>
        public OtaSystemInfo(byte[] data)
        {
            // Two layouts are accepted, told apart only by length. The 14-byte layout puts the
            // chip fields at offset 6 and the unique ID at offset 10, which leaves bytes 4 and 5
            // unread.
            if (data.Length == 14)
            {
                OtaVersionMajor = data[0];
                OtaVersionMinor = data[1];

                DeviceSeries = data[2];
                DeviceVariant = data[3];

                // Little-endian, so bytes 0x34 0x12 at offsets 6 and 7 give 0x1234.
                ChipId =  BufferAccess.ReadUInt16LittleEndian(data, 6);
                ChipRevision = BufferAccess.ReadUInt16LittleEndian(data, 8);

                DeviceUniqueId = BufferAccess.ReadUInt32LittleEndian(data, 10);

                // The short layout carries no stack or FUS versions. Both are left null, and
                // consumers must handle that.
                WirelessStackVersion = null;
                FusVersion = null;
            }
            else if (data.Length == 18)
            {
                OtaVersionMajor = data[0];
                OtaVersionMinor = data[1];

                DeviceSeries = data[2];
                DeviceVariant = data[3];
                // In the 18-byte layout the unique ID comes first, at offset 4, so the chip fields
                // move to offsets 8 and 10.
                DeviceUniqueId = BufferAccess.ReadUInt32LittleEndian(data, 4);

                ChipId = BufferAccess.ReadUInt16LittleEndian(data, 8);
                ChipRevision = BufferAccess.ReadUInt16LittleEndian(data, 10);

                // The stack version takes three bytes at offsets 12 to 14. The FUS version starts
                // at 15, so it has bytes 15 to 17 available.
                WirelessStackVersion = new OtaWirelessStackVersion(data, 12);
                FusVersion = new OtaFusVersion(data, 15);
            }
            else
            {
                // Any other length, including 0, is rejected. A null array throws
                // NullReferenceException on the Length check before this point.
                throw new Exception("Invalid system info data");
            }
        }
    }

    /// <summary>
    /// Three consecutive version bytes read from a caller-supplied offset. There is no bounds
    /// check, so offset + 2 must lie inside the data or an IndexOutOfRangeException is thrown.
    /// </summary>
    public class OtaWirelessStackVersion
    {
        public byte Major { get; }
        public byte Minor { get; }
        public byte Subversion { get; }

        public OtaWirelessStackVersion(byte[] data, int offset)
        {
            Major = data[offset];
            Minor = data[offset + 1];
            Subversion = data[offset + 2];
        }

        public override string ToString()
        {
            // Formats as plain decimals, for example bytes 1, 12, 3 give "1.12.3".
            return $"{Major}.{Minor}.{Subversion}";
        }
    }
}
