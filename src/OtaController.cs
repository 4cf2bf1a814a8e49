using Arendi.BleLibrary;
using Arendi.BleLibrary.Extention;
using Arendi.BleLibrary.Local;
using Arendi.BleLibrary.Remote;
using Arendi.BleLibrary.Service;
using Arendi.BleLibrary.Utility;
using Arendi.DotNETLibrary.Log;
using Arendi.DotNETLibrary.Utility;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Weltavia.OTA.Library
{
    /// <summary>
    /// Object used to start an update of a device.
    /// </summary>
    public class OtaController : IUpdateProvider
    {
        // private settings
        private const int connectTimeout = 5000; // default in Android: 3s
        /// <summary>
        /// Used both as the pause between connect attempts and as the disconnect timeout once
        /// cancellation has been requested.
        /// </summary>
        private const int connectNextAttemptDelay = 1000;
        private const int disconnectTimeout = 10000;
        private const int serviceDiscoverTimeout = 10000;
        private const int notificationChangeTimeout = 3000;
        private const int indicationChangeTimeout = 3000;
        private const int readDataTimeout = 3000;
        /// <summary>
        /// Writes get a longer timeout than reads because a with-response write of a full firmware
        /// block waits for the device's acknowledgement.
        /// </summary>
        private const int writeDataTimeout = 10000;

        /// <summary>
        /// Per-update state. Peripheral can be replaced during the update, first by the original
        /// device after failed connects and then by the bootloader device after a reboot, while
        /// OriginalPeripheral stays the device passed in.
        /// </summary>
        class DfuOperation
        {
            public IPeripheral Peripheral { get; set; }
            public IPeripheral OriginalPeripheral { get; set; }
            public OtaFirmwareImage FirmwareImage { get; set; }
            public OtaOptions Options { get; set; }
            public CancellationToken CancellationToken { get; set; }

            public OtaSystemInfo SystemInfo { get; set; }
            public ICharacteristic CharacteristicOtaRequest { get; set; }
            public ICharacteristic CharacteristicSystemInfo { get; set; }
            public ICharacteristic CharacteristicControl { get; set; }
            public ICharacteristic CharacteristicConfirmation { get; set; }
            public ICharacteristic CharacteristicData { get; set; }
        }

        /// <summary>
        /// Event fired to report OTA progress status.
        /// 
        /// Note: Only stay a short time in the handler, as otherwise the OTA may not work anymore!
        /// </summary>
        public event EventHandler<OtaProgressEventArgs> Progress = delegate { };

        /// <summary>
        /// Completed Event
        /// </summary>
        public event EventHandler<OtaCompletedEventArgs> Completed = delegate { };

        /// <summary>
        /// Logger
        /// </summary>
        public readonly ILog Log = LogManager.GetLogger(typeof(OtaController));

        /// <summary>
        /// Constructor
        /// </summary>
        public OtaController()
        {
        }

        // disconnect device without exception
        private void Disconnect(DfuOperation dfu)
        {
            if (dfu.Peripheral.IsConnected)
            {
                Log.Info("Disconnect device...");
                // A cancelled token would abort the disconnect at once, so a short timeout without
                // the token is used to still try to drop the link.
                if (dfu.CancellationToken.IsCancellationRequested)
                {
                    dfu.Peripheral.Disconnect(connectNextAttemptDelay);
                }
                else
                {
                    dfu.Peripheral.Disconnect(disconnectTimeout, dfu.CancellationToken);
                }
                Log.Info("Disconnected");
            }
        }

        // set notification state of characteristic
        private void UpdateNotification(ICharacteristic characteristic, Boolean enable)
        {
            Log.Info("Enable notifications...");
            characteristic.ChangeNotification(enable, notificationChangeTimeout); // no cancellation token here, as cancellation will not work with this call for now
            Log.Info("Notifications enabled");
        }

        // set indication state of characteristic
        private void UpdateIndication(ICharacteristic characteristic, Boolean enable)
        {
            Log.Info("Enable indications...");
            characteristic.ChangeIndication(enable, indicationChangeTimeout); // no cancellation token here, as cancellation will not work with this call for now
            Log.Info("Indications enabled");
        }

        /// <summary>
        /// Read data from characteristic
        /// </summary>
        /// <param name="characteristic"></param>
        /// <param name="logEnable"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        private byte[] ReadData(ICharacteristic characteristic, Boolean logEnable = true, int retries = 0)
        {
            byte[] result = null;
            // Retries counts extra attempts: with retries = 2 at most three reads are made, and
            // the last failure is rethrown.
            int attempt = 0;

            do
            {
                if (logEnable)
                {
                    if (attempt == 0) Log.Debug("Read data... ");
                    else Log.DebugFormat("Read data... Retry #{0}", attempt);
                }

                try
                {
                    result = characteristic.ReadData(readDataTimeout); // no cancellation token here, as cancellation will not work with this call for now
                }
                catch (Exception)
                {
                    if (attempt >= retries)
                        throw;

                    attempt++;
                }
            }
            while (result == null);

            if (logEnable)
            {
                Log.DebugFormat("Data read ({0})", BinaryString.ToString(result));
            }
            return result;
        }

        /// <summary>
        /// Write data to characteristic
        /// </summary>
        /// <param name="characteristic"></param>
        /// <param name="data"></param>
        /// <param name="writeType"></param>
        /// <param name="logEnable"></param>
        /// <param name="retries"></param>
        private void WriteData(ICharacteristic characteristic, byte[] data, WriteType writeType, Boolean logEnable = true, int retries = 0)
        {
            int attempt = 0;
            Boolean success = false;

            do
            {
                if (logEnable)
                {
                    if (attempt == 0) Log.DebugFormat("Write data... ({0})", BinaryString.ToString(data));
                    else Log.DebugFormat("Write data... ({0}) Retry #{1}", BinaryString.ToString(data), attempt);
                }

                try
                {
                    characteristic.WriteData(data, writeType, writeDataTimeout);  // no cancellation token here, as cancellation will not work with this call for now
                    success = true;
                }
                catch (OperationCanceledException)
                {
                    Log.Warn("Write cancelled");
                    throw;
                }
                catch (Exception)
                {
                    if (attempt >= retries)
                        throw;
                    attempt++;
                }
            }
            while (success == false);

            if (logEnable)
            {
                Log.Debug("Data written");
            }
        }

        /// <summary>
        /// Connect device with retry
        /// </summary>
        /// <param name="dfu"></param>
        private void Connect(DfuOperation dfu)
        {
            Progress(this, new OtaProgressEventArgs(OtaStatus.ConnectingDevice));
            int attempt = 0;
            Boolean success = false;

            // Up to three attempts on the current peripheral. If all fail and it is not the
            // original, three more are made on the original, so the limit is six in total.
            do
            {
                attempt++;
                if (attempt <= 1)
                    Log.InfoFormat("Connecting '{0}'", dfu.Peripheral.Name);
                else
                {
                    // The delay is skipped before the first attempt. Waiting on the token lets
                    // cancellation end the pause early with OperationCanceledException.
                    Task.Delay(connectNextAttemptDelay, dfu.CancellationToken).Wait(dfu.CancellationToken);
                    Log.InfoFormat("Connecting '{0}' - Attempt #{1}", dfu.Peripheral.Name, attempt);
                }
                try
                {
                    Log.Info("Connect device...");
                    dfu.Peripheral.Connect(connectTimeout, dfu.CancellationToken);
                    Log.Info("Connected");

                    success = true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Info("Connect '" + dfu.Peripheral.Name +  "' failed - Exception", ex);
                    if (attempt == 3)
                    {
                        // When already on the original, the third failure is final, so at most
                        // three attempts are made in that case.
                        if (dfu.Peripheral.Equals(dfu.OriginalPeripheral))
                        {
                            throw;
                        }
                        // try original address
                        dfu.Peripheral = dfu.OriginalPeripheral;
                        Log.Info("Switch to '" + dfu.Peripheral.Name + "' and try again");
                    }
                    else if (attempt == 6)
                    {
                        throw;
                    }
                }
            }
            while (success == false);
        }

        /// <summary>
        /// Set data length
        /// </summary>
        private BleResult SetDataLength(DfuOperation dfu, int maxRxOctets, int maxTxOctets)
        {
            Log.Info("Set data length...");
            try
            {
                // DataLengthSet is given both maximum RX and maximum TX octets.
                var dataLengthSet = new DataLengthSet(maxRxOctets, maxTxOctets); // minimum 27 bytes
                dfu.Peripheral.UpdateDataLength(dataLengthSet, 2000, dfu.CancellationToken);
            }
            catch (BleException ex)
            {
                Log.Warn(string.Format("Data length set failed ({0})", ex.Result));
                // Failures are returned instead of thrown, and Update ignores the result, so a
                // device that rejects the request still gets the update with default settings.
                return ex.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("Data length set failed", ex);
                return BleResult.Unknown;
            }
            return BleResult.Ok;
        }

        /// <summary>
        /// Set phy
        /// </summary>
        private BleResult SetPhy(DfuOperation dfu, Phy rxPhy, Phy txPhy)
        {
            Log.Info("Set phy...");
            try
            {
                var phySet = new PhySet(rxPhy, txPhy);
                dfu.Peripheral.UpdatePhy(phySet, 2000, dfu.CancellationToken);
            }
            catch (BleException ex)
            {
                Log.Warn(string.Format("Phy set failed ({0})", ex.Result));
                return ex.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("Phy set failed", ex);
                return BleResult.Unknown;
            }
            return BleResult.Ok;
        }

        /// <summary>
        /// Exchange ATT MTU
        /// </summary>
        private BleResult ExchangeAttMtu(DfuOperation dfu, int clientRxMtu)
        {
            Log.Info("Exchange ATT MTU...");
            try
            {
                dfu.Peripheral.ExchangeAttMtu(clientRxMtu, 2000, dfu.CancellationToken);
            }
            catch (BleException ex)
            {
                Log.Warn(string.Format("Exchange ATT MTU failed ({0})", ex.Result));
                return ex.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("Exchange ATT MTU failed", ex);
                return BleResult.Unknown;
            }
            return BleResult.Ok;
        }

        /// <summary>
        /// Set connection parameter
        /// </summary>
        /// <param name="dfu"></param>
        /// <param name="interval"></param>
        private BleResult SetParameter(DfuOperation dfu, int interval)
        {
            Log.Info("Set connection parameters...");
            try
            {
                // The comment gives the interval as 12/22 units and 0.5 ms event length; its claim
                // that this is enough for MTU 247 and data length 251 holds only within that
                // setting.
                var parameterSet = new ParameterSet(interval, 0, 100);  // minimum/maximum connection interval is 12/22 -> enough for MTU 247, 251 --> EventLength = 0.5ms
                dfu.Peripheral.UpdateParameter(parameterSet, 2000, dfu.CancellationToken);
            }
            catch (BleException ex)
            {
                Log.Warn(string.Format("Connection parameter set failed ({0})", ex.Result));
                return ex.Result;
            }
            catch (Exception ex)
            {
                Log.Warn("Connection parameter set failed", ex);
                return BleResult.Unknown;
            }
            return BleResult.Ok;
        }

        /// <summary>
        /// Discover services in application/bootloader
        /// </summary>
        /// <param name="dfu"></param>
        private OtaOperatingMode DiscoverServices(DfuOperation dfu)
        {
            OtaOperatingMode operatingMode = OtaOperatingMode.None;

            Progress(this, new OtaProgressEventArgs(OtaStatus.DiscoverServices));
            Log.Info("Discover services...");
            dfu.Peripheral.DiscoverServices(serviceDiscoverTimeout, dfu.CancellationToken);
            Log.Info("Services discovered");

            // default
            dfu.CharacteristicOtaRequest = null;
            dfu.CharacteristicControl = null;
            dfu.CharacteristicConfirmation = null;
            dfu.CharacteristicData = null;

            // Search within service
            var service = dfu.Peripheral.FindService(dfu.Options.ServiceDefinition.ServiceUuid.ToLower());
            if (service != null)
            {
                dfu.CharacteristicOtaRequest = service.GetCharacteristic(dfu.Options.ServiceDefinition.CharacteristicOtaRequestUuid.ToLower());
                dfu.CharacteristicControl = service.GetCharacteristic(dfu.Options.ServiceDefinition.CharacteristicControlUuid.ToLower());
                dfu.CharacteristicConfirmation = service.GetCharacteristic(dfu.Options.ServiceDefinition.CharacteristicConfirmationUuid.ToLower());
                dfu.CharacteristicData = service.GetCharacteristic(dfu.Options.ServiceDefinition.CharacteristicDataUuid.ToLower());
                if (string.IsNullOrEmpty(dfu.Options.ServiceDefinition.CharacteristicSystemInfoUuid))
                {
                    dfu.CharacteristicSystemInfo = null;
                }
                else
                {
                    dfu.CharacteristicSystemInfo = service.GetCharacteristic(dfu.Options.ServiceDefinition.CharacteristicSystemInfoUuid.ToLower());
                }
            }
            // For the St variant the OTA request characteristic may sit outside the OTA service,
            // so every service is searched.
            if (dfu.Options.Variant == OtaVariant.St && dfu.CharacteristicOtaRequest == null)
            {
                // Search for characteristic in any service
                dfu.CharacteristicOtaRequest = dfu.Peripheral.FindCharacteristic(dfu.Options.ServiceDefinition.CharacteristicOtaRequestUuid.ToLower());
            }

            // Note: A device may have < application/bootloader/service > 
            //       <normal device in bootloader> -> <OTA service> 
            //       but STM application mode with bootloader service! 
            //       <stm32, legacy device, PCE200> -> <bootloader service> 
            //       therefore, the check here needs to allow both modes 
            //       if the service characteristics are found and start in bootloader afterwards.
            if (dfu.CharacteristicControl != null && dfu.CharacteristicConfirmation != null && dfu.CharacteristicData != null)
            {
                operatingMode = OtaOperatingMode.Bootloader;
            }

            // Search for 'OTA Request'
            if (dfu.CharacteristicOtaRequest != null)
            {
                // Checked after the bootloader test so that a device exposing both the OTA request
                // and the bootloader characteristics is treated as an application and rebooted
                // first.
                operatingMode = OtaOperatingMode.Application;
            }

            // OTA service not found
            if (operatingMode == OtaOperatingMode.None)
            {
                Log.Info("OTA service not found!");
                throw new OtaFailureException(OtaFailure.NoCompatibleServiceFound);
            }

            return operatingMode;
        }

        /// <summary>
        /// Reboot device to boot mode
        /// </summary>
        /// <param name="dfu"></param>
        private void RebootToBootloader(DfuOperation dfu)
        {
            // Subscribed before the reboot write so that a disconnect happening during the write
            // is not missed.
            var disconnected = new AutoResetEvent(false);
            var disconnectHandler = new EventHandler<DisconnectedEventArgs>((sender, args) => { disconnected.Set(); });
            IPeripheral dfuPeripheral = null;

            try
            {
                dfu.Peripheral.Disconnected += disconnectHandler;

                if (dfu.Options.Variant == OtaVariant.St)
                {
                    // write request
                    dfu.CharacteristicOtaRequest.WriteData(new byte[] { 0x01 }, WriteType.NoRequest, 4000, dfu.CancellationToken);
                }
                else
                {
                    // write reboot request
                    byte[] rebootRequest = new byte[4];
                    // Four-byte little-endian reboot request for the non-St variant.
                    BufferAccess.WriteUInt32LittleEndian(0x6E8EA170, rebootRequest, 0);
                    dfu.CharacteristicOtaRequest.WriteData(rebootRequest, WriteType.NoRequest, 4000, dfu.CancellationToken);
                }

                // wait for device to disconnect and reset
                int index = WaitHandle.WaitAny(new WaitHandle[] { disconnected, dfu.CancellationToken.WaitHandle }, disconnectTimeout);
                // A timeout is not an error: the link is dropped locally and the search for the
                // bootloader continues.
                if (index == WaitHandle.WaitTimeout)
                {
                    // timeout; device didn't disconnect/reset after reboot request
                    try
                    {
                        Disconnect(dfu);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Disconnect failed, " + ex.Message);
                    }
                }
                else if (index == 1)
                {
                    Log.Info("Cancelled");
                    throw new OtaFailureException(OtaFailure.Cancelled);
                }
            }
            catch (Exception ex) when (!(ex is OtaFailureException) && !(ex is OperationCanceledException))
            {
                Log.Warn("Failed to reboot to bootloader, " + ex.Message);
                // Other failures in this block are reported as UnknownError; a cancel passes
                // through.
                throw new OtaFailureException(OtaFailure.UnknownError);
            }
            finally
            {
                dfu.Peripheral.Disconnected -= disconnectHandler;
            }

            // Reconnect already found?
            if (dfuPeripheral == null)
            {
                var dfuPeripheralFound = new AutoResetEvent(false);
                // Any running scan is stopped first so that the scan below starts with the filter
                // for this variant.
                dfu.Peripheral.Central.StopScan();
                var peripheralFoundHandler = new EventHandler<PeripheralDiscoveredEventArgs>((sender, args) =>
                {
                    if (dfuPeripheral == null)
                    {
                        if (dfu.Options.Variant == OtaVariant.St)
                        {
                            var localName = args.AdvertiseInfoList.Find<AdvertiseInfoUtf8>(AdvertiseInfoType.CompleteLocalName);
                            if (localName != null && localName.Text == "STM_OTA")
                            {
                                dfuPeripheral = args.Peripheral;
                                dfuPeripheralFound.Set();
                            }
                        }
                        else
                        {
                            var manInfo = args.AdvertiseInfoList.Find<AdvertiseInfoManufacturerSpecificData>(AdvertiseInfoType.ManufacturerSpecificData);
                            // At least 8 bytes are needed to read the 4-byte id at index 4.
                            if (manInfo != null && manInfo.CompanyData.Length >= 8)
                            {
                                // compare unique device Id of App and Bootloader (4 bytes starting with index 4);
                                // without system info there is no Id, so the first bootloader found is taken
                                if (dfu.SystemInfo == null || BufferAccess.ReadUInt32LittleEndian(manInfo.CompanyData, 4) == dfu.SystemInfo.DeviceUniqueId)
                                {
                                    // found!
                                    dfuPeripheral = args.Peripheral;
                                    dfuPeripheralFound.Set();
                                }
                            }
                        }
                    }
                });

                try
                {
                    dfu.Peripheral.Central.PeripheralDiscovered += peripheralFoundHandler;
                    if (dfu.Options.Variant == OtaVariant.St)
                    {
                        // Note: STMicroSystems has no service uuid in bootloader
                        dfu.Peripheral.Central.StartScan();
                    }
                    else
                    {
                        dfu.Peripheral.Central.StartScan(new Uuid(dfu.Options.ServiceDefinition.ServiceUuid.ToLower()));
                    }

                    // wait for device to reconnect
                    int index = WaitHandle.WaitAny(new WaitHandle[] { dfuPeripheralFound, dfu.CancellationToken.WaitHandle }, connectTimeout);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        Log.Warn("Device in OTA mode not found!");
                        throw new OtaFailureException(OtaFailure.UnknownError);
                    }
                    else if (index == 1)
                    {
                        Log.Info("Cancelled");
                        throw new OtaFailureException(OtaFailure.Cancelled);
                    }
                }
                finally
                {
                    dfu.Peripheral.Central.PeripheralDiscovered -= peripheralFoundHandler;
                    dfu.Peripheral.Central.StopScan();
                }
            }

            // Switches the operation to the bootloader's peripheral, which Update then connects to
            // on its next loop.
            dfu.Peripheral = dfuPeripheral;
        }

        /// <summary>
        /// Perform a firmware update. 
        /// 
        /// This method will only return after the entire update is complete. <see cref="Progress"/> events are fired during the upload.
        /// </summary>
        public void Update(IPeripheral peripheral, OtaFile file, OtaOptions options = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var failure = OtaFailure.None;
            Exception exception = null;
            var disconnected = new AutoResetEvent(false);
            var otaDisconnectedHandler = new EventHandler<DisconnectedEventArgs>((sender, args) =>
            {
                Log.Info("OTA device disconnected");
                disconnected.Set();
            });

            // Defaults use the Weltavia variant, flow control on and MaxWriteLength 244.
            if (options == null) options = new OtaOptions();

            DfuOperation dfu = new DfuOperation
            {
                Peripheral = peripheral,
                OriginalPeripheral = peripheral,
                FirmwareImage = file.Image,
                CancellationToken = cancellationToken,
                Options = options
            };

            try
            {
                OtaOperatingMode mode;
                // Loops through connect, discover and reboot until the connected device exposes
                // the bootloader characteristics.
                do
                {
                    Connect(dfu);
                    CheckCancellation(cancellationToken);

                    mode = DiscoverServices(dfu);
                    CheckCancellation(cancellationToken);

                    // Does the system-service (0x180A) -> system-id (0x2A23) exist?
                    if (dfu.CharacteristicSystemInfo != null)
                    {
                        byte[] dataSysInfo = dfu.CharacteristicSystemInfo.ReadData(2000, cancellationToken);
                        dfu.SystemInfo = new OtaSystemInfo(dataSysInfo);
                        Log.Info(string.Format("OTA Version: {0}.{1}", dfu.SystemInfo.OtaVersionMajor, dfu.SystemInfo.OtaVersionMinor));
                        Log.Info(string.Format("Device Series: 0x{0:X2}", dfu.SystemInfo.DeviceSeries));
                        Log.Info(string.Format("Device Variant: 0x{0:X2}", dfu.SystemInfo.DeviceVariant));
                        Log.Info(string.Format("Device Unique ID: 0x{0:X8}", dfu.SystemInfo.DeviceUniqueId));
                        Log.Info(string.Format("Chip ID: 0x{0:X4}", dfu.SystemInfo.ChipId));
                        Log.Info(string.Format("Chip Revision: 0x{0:X4}", dfu.SystemInfo.ChipRevision));

                        if (dfu.SystemInfo.WirelessStackVersion != null)
                        {
                            Log.Info(string.Format("Wireless Stack: {0}", dfu.SystemInfo.WirelessStackVersion));
                        }
                        if (dfu.SystemInfo.FusVersion != null)
                        {
                            Log.Info(string.Format("FUS: {0}", dfu.SystemInfo.FusVersion));
                        }

                        // Stack images are refused for chip 0x0495 revision 0x2000. The plain
                        // Exception becomes UnknownError.
                        if (dfu.SystemInfo.ChipId == 0x0495 && dfu.SystemInfo.ChipRevision == 0x2000 && dfu.FirmwareImage.Type == OtaFirmwareImageType.Stack)
                        {
                            //Stack update not allowed with cut2.0 (see release notes, section 3.2.2)
                            throw new Exception("Stack of wireless stack for Cut2.0 devices not allowed!");
                        }
                    }
                    CheckCancellation(cancellationToken);

                    if (mode == OtaOperatingMode.Application)
                    {
                        Progress(this, new OtaProgressEventArgs(OtaStatus.EnterBootloader));
                        RebootToBootloader(dfu);
                        Progress(this, new OtaProgressEventArgs(OtaStatus.ConnectDelay));
                        cancellationToken.WaitHandle.WaitOne(dfu.Options.DelayAfterDisconnect);
                        CheckCancellation(cancellationToken);
                    }
                }
                while (mode != OtaOperatingMode.Bootloader);

                // The results of these link tuning steps are ignored; failures are only logged.
                SetDataLength(dfu, 251, 251);
                CheckCancellation(cancellationToken);

                ExchangeAttMtu(dfu, 247);  // get MTU 244 (max), PacketSize 247, HeaderSize 4, DataSize 243, DataSize % 20(!) = 3
                CheckCancellation(cancellationToken);

                SetPhy(dfu, Phy.Phy2M, Phy.Phy2M);
                CheckCancellation(cancellationToken);

                SetParameter(dfu, 12);  // works best if a client chooses the minimum connection interval (a server can request a higher connection interval instead)
                CheckCancellation(cancellationToken);

                Progress(this, new OtaProgressEventArgs(OtaStatus.PrepareService));
                UpdateIndication(dfu.CharacteristicConfirmation, true);
                CheckCancellation(cancellationToken);

                // START
                Progress(this, new OtaProgressEventArgs(OtaStatus.StartUpdate));
                if (dfu.Options.Variant == OtaVariant.St)
                {
                    // send a start upgrade request -> 0x02, MemInfo, 0x00, 0x00, STM_UPGRADE_FLAG_WAIT_FOR_NEW_IMAGE = 0x00
                    WriteData(dfu.CharacteristicControl, new byte[] { 0x02,
                        file.Image.Type == OtaFirmwareImageType.Stack ? (byte)0x01 : (byte)0x00,
                        0x00, 0x00 }, WriteType.WithRequest);
                }
                else
                {
                    // send a start upgrade request -> OTA_START(0x10), OTA_IMAGE_TYPE(0x00 1 stack 0 application)
                    WriteData(dfu.CharacteristicControl, new byte[] { (byte)(file.Image.Type == OtaFirmwareImageType.Stack ? 0x11 : 0x10) }, WriteType.WithRequest);
                }
                CheckCancellation(cancellationToken);

                // TRANSMIT
                Progress(this, new OtaProgressEventArgs(OtaStatus.TransmitFirmware));

                // write image by blocks (only 18bytes MTU/20bytes BLE packages @withoutResponse... / may also be updated to include header!)
                long offset = 0;
                DateTime startTime = DateTime.UtcNow;

                // Final size is the smallest of the version limit, the peripheral's MaxWriteLength
                // and Options.MaxWriteLength. Example: OTA 1.1, peripheral 512, option 244 gives
                // min(244, 512, 244) = 244.
                int packageSize = 20;  // start with 20, minimum level
                if (dfu.SystemInfo != null)  // if SystemInfo not available assume block size 20!
                {
                    /*Note: "7.2.7 Speedup OTA Update Process":
                            In case the version reported by Read Response for characteristic OTA SERVICE(1.0) changes to 1.1,
                            it is possible to take advantage of the MTU size. In this case application can make use of BLE
                            command write without the response for each OTA block and the BLE connection event will have very
                            low timings to perform the OTA update.*/

                    if (dfu.SystemInfo.OtaVersionMajor == 1 && dfu.SystemInfo.OtaVersionMinor == 0)
                    {
                        // v1.0.18 D4.1.1.25.9 
                        packageSize = 20; // "request focuses mainly on air packets. Upgrade to Cut 2.0 not required for block size = 20bytes."
                    }
                    else
                    {
                        // v1.1.0 D4.1.1.25.10
                        packageSize = Math.Min(247 - 3, dfu.Peripheral.MaxWriteLength);  // GATT header = 3 bytes
                    }
                }
                // Options.MaxWriteLength is not checked, so a value of 0 or less would produce
                // blocks that never advance offset.
                packageSize = Math.Min(packageSize, dfu.Options.MaxWriteLength);

                int bytesTransferred = 0;
                while (offset < dfu.FirmwareImage.Firmware.Length)
                {
                    CheckCancellation(cancellationToken);

                    // Always a full packageSize buffer, so the last block is zero-padded. Example:
                    // 1000 bytes at 244 gives four full blocks and one of 24 data bytes followed
                    // by 220 zeros.
                    byte[] data = new byte[packageSize];
                    int length = Math.Min(packageSize, dfu.FirmwareImage.Firmware.Length - (int)offset);
                    Array.Copy(dfu.FirmwareImage.Firmware, offset, data, 0, length);
                    offset += length;
                    bytesTransferred += length;

                    // Optional: Software / Hardware flow control
                    if (options.EnableBleFlowControl && bytesTransferred >= 4096)
                    {
                        // Write flow control every 4K to avoid corrupt bytes
                        if (dfu.CharacteristicSystemInfo != null)
                        {
                            dfu.CharacteristicSystemInfo.ReadData(20000, cancellationToken);
                        }
                        else
                        {
                            Task.Delay(2000, cancellationToken).Wait(cancellationToken);
                        }
                        bytesTransferred = length;
                    }

                    WriteData(dfu.CharacteristicData, data, WriteType.WithRequest);  // withoutResponse custom start (17bytes max.), ST PUT operation same as @withResponse

                    // Notify
                    int throughput = (int)(offset / Math.Max(0.001, (DateTime.UtcNow - startTime).TotalSeconds));
                    Progress(this, new OtaProgressEventArgs(OtaStatus.TransmitFirmware, (int)offset, dfu.FirmwareImage.Firmware.Length, throughput));

                    Task.Delay(dfu.Options.DelayAfterPacket).Wait();
                }

                // ACTIVATE AND RESET
                Progress(this, new OtaProgressEventArgs(OtaStatus.ActivateImageAndReset));
                // Subscribed before the activate request because the device may reset and
                // disconnect while the write is being acknowledged.
                dfu.Peripheral.Disconnected += otaDisconnectedHandler;

                if (dfu.Options.Variant == OtaVariant.St)
                {
                    // send disconnect request -> 0x07, MemInfo, 0x00, 0x00, STM_DISPOSITION_InvertBack = 0x00
                    WriteData(dfu.CharacteristicControl, new byte[] { 0x07,
                        file.Image.Type == OtaFirmwareImageType.Stack ? (byte)0x01 : (byte)0x00,
                        0x00, 0x00 }, WriteType.WithRequest);
                }
                else
                {
                    // send disconnect request
                    WriteData(dfu.CharacteristicControl, new byte[] { 0x20 }, WriteType.WithRequest);
                }
                CheckCancellation(cancellationToken);

                // wait for device to disconnect and reset
                int index = WaitHandle.WaitAny(new WaitHandle[] { disconnected, dfu.CancellationToken.WaitHandle }, disconnectTimeout);
                if (index == WaitHandle.WaitTimeout)
                {
                    // timeout; device didn't disconnect/reset after upload was finished
                    Log.Error("OTA device didn't disconnect/reset after upload was finished");
                    try
                    {
                        Disconnect(dfu);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Disconnect failed, " + ex.Message);
                    }
                    throw new OtaFailureException(OtaFailure.UnknownError);
                }
                else if (index == 1)
                {
                    Log.Info("Cancelled");
                    throw new OtaFailureException(OtaFailure.Cancelled);
                }

                Log.InfoFormat("OTA update of device '{0}' completed", peripheral.Name);

                // Cancellation after the device has already reset still reports Cancelled.
                if (cancellationToken.IsCancellationRequested)
                    failure = OtaFailure.Cancelled;
            }
            catch (OtaFailureException ex)
            {
                failure = ex.Failure;
                exception = ex;
            }
            catch (BleException ex)
            {
                exception = ex;
                switch (ex.Result)
                {
                    case BleResult.NotFound:
                        failure = OtaFailure.UnableToConnect;
                        break;
                    case BleResult.Failed:
                        failure = OtaFailure.UnableToConnect;
                        break;
                    case BleResult.ConnectionDenied:
                        failure = OtaFailure.UnableToConnect;
                        break;
                    case BleResult.ConnectionTimeout:
                        failure = OtaFailure.UnableToConnect;
                        break;
                    case BleResult.NotSupported:
                        failure = OtaFailure.NotSupported;
                        break;
                    // Only BleResult.Ok leaves failure as None, yet the exception is still
                    // rethrown afterwards.
                    case BleResult.Ok:
                        break;
                    default:
                        failure = OtaFailure.UnknownError;
                        break;
                }
            }
            catch (OperationCanceledException ex)
            {
                exception = ex;
                failure = OtaFailure.Cancelled;
            }
            catch (Exception ex)
            {
                exception = ex;
                failure = OtaFailure.UnknownError;
            }
            finally
            {
                // Unsubscribes from the peripheral in use now, which may differ from the one
                // subscribed if an exception came after it was replaced.
                dfu.Peripheral.Disconnected -= otaDisconnectedHandler;
            }

            // Device should be disconnected at the end of the update process
            if (failure == OtaFailure.None)
            {
                Log.Info("OTA update completed with success");
            }
            else
            {
                Log.Error("OTA update failed", exception);
                try
                {
                    Disconnect(dfu);
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message);
                }
            }
            // Completed fires on every path before any rethrow, so handlers see the result even
            // when Update throws.
            Completed(this, new OtaCompletedEventArgs(failure));
            if (exception != null)
            {
                // Rethrow last exception to app
                throw exception;
            }
        }

        private static void CheckCancellation(CancellationToken cancellationToken)
        {
            // Tokens equal to CancellationToken.None can never be cancelled, so the check is
            // skipped for them.
            if (cancellationToken != CancellationToken.None)
                cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Run firmware update asynchronously
        /// </summary>
        /// <param name="peripheral"></param>
        /// <param name="file"></param>
        /// <param name="options"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task UpdateAsync(IPeripheral peripheral, OtaFile file, OtaOptions options, CancellationToken cancellationToken)
        {
            // Passing the token means the update never starts if it is already cancelled.
            return Task.Run(() =>
            {
                Update(peripheral, file, options, cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Perform a firmware update through the update provider interface.
        /// </summary>
        public void Update(IEnhancedPeripheral dfuPeripheral, object source, object dfuOptions, CancellationToken cancellationToken)
        {
            // Throws InvalidCastException if source is not an OtaFile or dfuOptions is not
            // OtaOptions. A null dfuOptions falls back to the default options.
            Update(dfuPeripheral.Peripheral, (OtaFile)source, (OtaOptions)dfuOptions, cancellationToken);
        }
    }
}
