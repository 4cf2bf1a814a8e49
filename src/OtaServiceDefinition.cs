namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Holds the UUIDs used to find the OTA service and its characteristics on a device. Every
    /// property is settable, so a caller can replace any UUID after construction; the constructors
    /// only choose the starting set.
    /// </summary>
    public class OtaServiceDefinition
    {
        #region Constants

        #region STLibrary
        /// <summary>
        /// The ST service UUID and its characteristic UUIDs differ in their upper 96 bits, so the
        /// characteristics cannot be derived from the service UUID and each one is listed in full.
        /// </summary>
        private const string DefaultStServiceUuid                       = "0000FE20-CC7A-482A-984A-7F2ED5B3E58F";
        private const string DefaultStCharacteristicOtaRequestUuid      = "0000FE11-8E22-4541-9D4C-21EDAE82ED19";
        private const string DefaultStCharacteristicControlUuid         = "0000FE22-8E22-4541-9D4C-21EDAE82ED19";
        private const string DefaultStCharacteristicConfirmationUuid    = "0000FE23-8E22-4541-9D4C-21EDAE82ED19";
        private const string DefaultStCharacteristicDataUuid            = "0000FE24-8E22-4541-9D4C-21EDAE82ED19";
        #endregion STLibrary

        #region Weltavia custom
        /// <summary>
        /// In the custom variant all UUIDs share the same base and differ only in the first group.
        /// The request sits at 0x...101, system info at 0x...110, and control, confirmation and
        /// data at 0x...120 to 0x...122.
        /// </summary>
        private const string DefaultWeltaviaServiceUuid                      = "559eb100-2390-11e8-b467-0ed5f89f718b";
        private const string DefaultWeltaviaCharacteristicOtaRequestUuid     = "559eb101-2390-11e8-b467-0ed5f89f718b";
        private const string DefaultWeltaviaCharacteristicSystemInfoUuid     = "559eb110-2390-11e8-b467-0ed5f89f718b";
        private const string DefaultWeltaviaCharacteristicControlUuid        = "559eb120-2390-11e8-b467-0ed5f89f718b";
        private const string DefaultWeltaviaCharacteristicConfirmationUuid   = "559eb121-2390-11e8-b467-0ed5f89f718b";
        private const string DefaultWeltaviaCharacteristicDataUuid           = "559eb122-2390-11e8-b467-0ed5f89f718b";
        #endregion Weltavia custom
        #endregion Constants

        #region Properties
        #region Service
        /// <summary>
        /// Gets or sets the OTA service UUID.
        /// </summary>
        /// <value>The service UUID.</value>
        public string ServiceUuid { get; set; }
        #endregion Service

        #region Characteristics
        /// <summary>
        /// Gets or sets the OTA request characteristic UUID.
        /// </summary>
        /// <value>The OTA request characteristic UUID.</value>
        public string CharacteristicOtaRequestUuid { get; set; }
        /// <summary>
        /// Gets or sets the System Info characteristic UUID (only supported by custom variant).
        /// </summary>
        /// <value>The System Info characteristic UUID.</value>
        public string CharacteristicSystemInfoUuid { get; set; }
        /// <summary>
        /// Gets or sets the control characteristic UUID.
        /// </summary>
        /// <value>The control characteristic UUID.</value>
        public string CharacteristicControlUuid { get; set; }
        /// <summary>
        /// Gets or sets the confirmation characteristic UUID.
        /// </summary>
        /// <value>The confirmation characteristic UUID.</value>
        public string CharacteristicConfirmationUuid { get; set; }
        /// <summary>
        /// Gets or sets the data characteristic UUID.
        /// </summary>
        /// <value>The data characteristic UUID.</value>
        public string CharacteristicDataUuid { get; set; }
        #endregion Characteristics
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Weltavia.OTA.Library.OtaServiceDefinition"/> class.
        /// </summary>
        /// <param name="variant">The chosen variant.</param>
        public OtaServiceDefinition(OtaVariant variant = OtaVariant.Weltavia)
        {
            // Any value other than Weltavia, including an undefined cast integer, falls through to
            // the ST set via the default label.
            switch (variant)
            {
                case OtaVariant.Weltavia:
                {
                    ServiceUuid = DefaultWeltaviaServiceUuid;

                    CharacteristicOtaRequestUuid = DefaultWeltaviaCharacteristicOtaRequestUuid;
                    CharacteristicSystemInfoUuid = DefaultWeltaviaCharacteristicSystemInfoUuid;
                    CharacteristicControlUuid = DefaultWeltaviaCharacteristicControlUuid;
                    CharacteristicConfirmationUuid = DefaultWeltaviaCharacteristicConfirmationUuid;
                    CharacteristicDataUuid = DefaultWeltaviaCharacteristicDataUuid;
                    break;
                }
                // St and default share one block, so the ST UUIDs are also the fallback for
                // unknown variants.
                case OtaVariant.St:
                default:
                {
                    ServiceUuid = DefaultStServiceUuid;

                    CharacteristicOtaRequestUuid = DefaultStCharacteristicOtaRequestUuid;
                    // Callers must check this for null before looking up the system info
                    // characteristic, because the ST variant has none.
                    CharacteristicSystemInfoUuid = null; // Not supported by ST
                    CharacteristicControlUuid = DefaultStCharacteristicControlUuid;
                    CharacteristicConfirmationUuid = DefaultStCharacteristicConfirmationUuid;
                    CharacteristicDataUuid = DefaultStCharacteristicDataUuid;
                    break;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Weltavia.OTA.Library.OtaServiceDefinition"/> class with custom UUIDs.
        /// What you normally don't need. Use the other constructors instead.
        /// </summary>
        /// <param name="serviceUuid">The OTA service UUID.</param>
        /// <param name="characteristicOtaRequestUuid">The OTA request characteristic UUID.</param>
        /// <param name="characteristicControlUuid">The control characteristic UUID.</param>
        /// <param name="characteristicConfirmationUuid">The confirmation characteristic UUID.</param>
        /// <param name="characteristicDataUuid">The data characteristic UUID.</param>
        public OtaServiceDefinition(string serviceUuid,
                                    string characteristicOtaRequestUuid,
                                    string characteristicControlUuid,
                                    string characteristicConfirmationUuid,
                                    string characteristicDataUuid)
        {
            // The system info UUID is not a parameter here and stays null, so an instance built
            // this way behaves like the ST variant for system info. No argument is validated; null
            // values are stored as given.
            ServiceUuid = serviceUuid;

            CharacteristicOtaRequestUuid = characteristicOtaRequestUuid;
            CharacteristicControlUuid = characteristicControlUuid;
            CharacteristicConfirmationUuid = characteristicConfirmationUuid;
            CharacteristicDataUuid = characteristicDataUuid;
        }
        #endregion Constructors
    }
}
