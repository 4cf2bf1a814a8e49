namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Includes the OTA image. Don't confuse this class with "OtaFile".
    /// </summary>
    public class OtaFirmwareImage
    {
        /// <summary>
        /// Type of image
        /// </summary>
        public OtaFirmwareImageType Type { get; private set; }

        /// <summary>
        /// Firmware
        /// </summary>
        public byte[] Firmware { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="type"></param>
        /// <param name="firmware"></param>
        public OtaFirmwareImage(OtaFirmwareImageType type, byte[] firmware)
        {
            // Type decides the start and activate command bytes and whether the chip revision
            // check applies.
            Type = type;
            // Stores the caller's array, not a copy, so later changes to it affect the transfer. A
            // null array fails only when the upload reads its length.
            Firmware = firmware;
        }
    }
}
