namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Fus version read out of FUS memory area
    /// </summary>
    public class OtaFusVersion
    {
        /// <summary>
        /// Major
        /// </summary>
        public byte Major { get; }

        /// <summary>
        /// Minor
        /// </summary>
        public byte Minor { get; }

        /// <summary>
        /// Subversion
        /// </summary>
        public byte Subversion { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public OtaFusVersion(byte[] data, int offset)
        {
            // Requires data to hold at least offset + 3 bytes, otherwise IndexOutOfRangeException.
            // Example: bytes 1, 2, 3 give "1.2.3".
            Major = data[offset];
            Minor = data[offset + 1];
            Subversion = data[offset + 2];
        }

        /// <summary>
        /// Just a simple outputter, makes it easy to log output and show results in the UI
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}",
                Major, Minor, Subversion);
        }
    }
}
