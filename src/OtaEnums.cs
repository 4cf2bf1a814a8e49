namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Represents the status of the OTA process.
    /// </summary>
    public enum OtaStatus
    {
        /// <summary>
        /// The values run in the order of the update sequence, from connecting through transmitting
        /// to the reset. Changing or reordering the numbers alters any stored or compared integer
        /// values.
        /// </summary>
        Idle = 0,                   /// <summary>Designates no active uploading</summary>
        ConnectingDevice = 1,       /// <summary>Connecting to the device</summary>
        ConnectDelay = 2,           /// <summary>Delay after the connection</summary>
        DiscoverServices = 3,       /// <summary>Discover OTA services</summary>
        PrepareService = 4,         /// <summary>Found OTA services and discovered the characteristics</summary>
        StartUpdate = 5,            /// <summary>Start OTA update</summary>
        TransmitFirmware = 6,       /// <summary>Transmit firmware</summary>
        ActivateImageAndReset = 7,  /// <summary>Confirm end of firmware update and reset the device</summary>
        /// <summary>
        /// EnterBootloader is numbered after ActivateImageAndReset even though its summary
        /// describes a step before the transfer. Do not infer the step order from the numeric value
        /// alone.
        /// </summary>
        EnterBootloader = 8         /// <summary>Set the device to bootloader mode and execution of the OTA procedure</summary>
    }

    /// <summary>
    /// Represents the possible failures
    /// </summary>
    public enum OtaFailure
    {
        /// <summary>
        /// None = 0 is also the default value of an uninitialized OtaFailure field, so an unset
        /// failure reads as no failure.
        /// </summary>
        None = 0,                       /// <summary>No failure.</summary>
        UnableToConnect = 1,            /// <summary>Could not connect to device.</summary>
        NoCompatibleServiceFound = 2,   /// <summary>Device is not OTA compatible.</summary>
        NotSupported = 3,               /// <summary>Device does not support it.</summary>
        UnknownError = 4,               /// <summary>Unknown error.</summary>
        Cancelled = 5                   /// <summary>OTA process was cancelled.</summary>
    }

    /// <summary>
    /// Represents the actual device's operation mode.
    /// </summary>
    public enum OtaOperatingMode
    {
        /// <summary>
        /// None = 0 is the default value, which means the mode is unknown until it is set.
        /// </summary>
        None = 0,               /// <summary>Designates no mode</summary>
        Application = 1,        /// <summary>Application mode</summary>
        Bootloader = 2          /// <summary>Bootloader mode</summary>
    }

    /// <summary>
    /// Firmware image type.
    /// </summary>
    public enum OtaFirmwareImageType
    {
        /// <summary>Application firmware.</summary>
        Application = 0x00,
        /// <summary>Stack firmware.</summary>
        Stack = 0x01
    }

    /// <summary>
    /// OTA variant type.
    /// </summary>
    public enum OtaVariant 
    {
        /// <summary>Use the vendor independent variant implemented by Weltavia.</summary>
        Weltavia,
        /// <summary>Use the legacy OTA implementation by ST (ST_BLE_OTA_Manager.apk).</summary>
        St
    }
}
