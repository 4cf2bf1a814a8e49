namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Bin file which contains the firmware for OTA. Don't confuse this class
    /// with "OtaFirmwareImage".
    /// </summary>
    public class OtaFile
    {
        /// <summary>
        /// File name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// OTA firmware image
        /// </summary>
        public OtaFirmwareImage Image { get; private set; }

        /// <summary>
        /// Generates a bin file which contains a firmware image and a name.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="firmware"></param>
        /// <param name="name"></param>
        public OtaFile(OtaFirmwareImageType type, byte[] firmware, string name = "")
        {
            // Name defaults to the empty string. The firmware array is passed through without a
            // copy.
            Name = name;
            // The image, not the file, is what OtaController transmits and checks for type.
            Image = new OtaFirmwareImage(type, firmware);
        }
    }
}
