namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Options class.
    /// </summary>
    public class OtaOptions
    {
        /// <summary>
        /// Default value for Delay After Disconnect
        /// </summary>
        public const int DelayAfterDisconnectDefault = 0;

        /// <summary>
        /// Default value for Delay After Packege/Block
        /// </summary>
        public const int DelayAfterPacketDefault = 0;

        /// <summary>
        /// Default value for maximum package size when writing firmware
        /// Note: default value of Android, iOS and cordova platforms assume perfect link, reduce this if your download has problems.
        /// </summary>
        public const int MaxWriteLengthDefault = 244;

        /// <summary>
        /// OTA variant
        /// </summary>
        public OtaVariant Variant { get; set; }

        /// <summary>
        /// Delay after success to find device after reset in boot mode
        /// </summary>
        public int DelayAfterDisconnect { get; set; }

        /// <summary>
        /// Delay after writing OTA package
        /// </summary>
        public int DelayAfterPacket { get; set; }

        /// <summary>
        /// Prevent writing data to device until previous packet is processed
        /// Does not work with ST-OTA -> if true, not performed
        /// </summary>
        public bool EnableBleFlowControl { get; set; }

        /// <summary>
        /// Defines maximum package size when writing firmware
        /// Note: default value of Android, iOS and cordova platforms assume perfect link, reduce this if your download has problems.
        /// </summary>
        public int MaxWriteLength { get; set; }

        /// <summary>
        /// Service definition
        /// </summary>
        public OtaServiceDefinition ServiceDefinition { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public OtaOptions()
        {
            // Weltavia is the default; for ST devices both Variant and ServiceDefinition must be
            // changed together.
            Variant = OtaVariant.Weltavia;
            DelayAfterDisconnect = DelayAfterDisconnectDefault;
            DelayAfterPacket = DelayAfterPacketDefault;
            // 244 matches the largest block OtaController would use with MTU 247 and a 3-byte
            // header. Values of 0 or less are not rejected.
            MaxWriteLength = MaxWriteLengthDefault;
            // On by default, which adds a pause about every 4 KB during transmission.
            EnableBleFlowControl = true;
            ServiceDefinition = new OtaServiceDefinition(OtaVariant.Weltavia);
        }
    }
}
