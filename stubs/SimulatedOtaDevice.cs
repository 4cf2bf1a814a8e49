// Stand-in for an OTA-capable BLE device, which this machine does not have: an application
// that reboots into its bootloader on request, and a bootloader that keeps the firmware it is
// sent. It serves the UUIDs its caller gives and speaks the Weltavia or the ST protocol.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Arendi.BleLibrary.Utility;

namespace Weltavia.OTA.Simulation
{
    /// <summary>
    /// Simulated OTA device on a simulated central.
    /// </summary>
    public class SimulatedOtaDevice
    {
        /// <summary>
        /// Service of the ST application that holds its OTA request characteristic.
        /// </summary>
        private const string StRequestServiceUuid = "0000fe40-cc7a-482a-984a-7f2ed5b3e58f";

        private readonly bool st;
        private readonly List<byte> firmware = new List<byte>();

        /// <summary>
        /// Puts a device on the central. A null system info UUID means no such characteristic.
        /// </summary>
        public SimulatedOtaDevice(SimulatedCentral central, bool st, string serviceUuid, string otaRequestUuid,
            string systemInfoUuid, string controlUuid, string confirmationUuid, string dataUuid)
        {
            this.st = st;
            Application = new SimulatedPeripheral("OTA application", central, () => Reachable && !InBootloader);
            Bootloader = new SimulatedPeripheral("OTA bootloader", central, () => Reachable && InBootloader,
                st ? null : serviceUuid, Advertisement);

            var requestService = Application.AddService(st ? StRequestServiceUuid : serviceUuid);
            requestService.AddCharacteristic(otaRequestUuid, null, OnRequest);
            var otaService = Bootloader.AddService(serviceUuid);
            otaService.AddCharacteristic(controlUuid, null, OnControl);
            otaService.AddCharacteristic(confirmationUuid, null, null);
            otaService.AddCharacteristic(dataUuid, null, firmware.AddRange);
            if (systemInfoUuid != null)
            {
                if (!st)
                {
                    requestService.AddCharacteristic(systemInfoUuid, SystemInfo, null);
                }
                otaService.AddCharacteristic(systemInfoUuid, SystemInfo, null);
            }
        }

        public uint UniqueId { get; set; } = 0x12345678;
        public ushort ChipId { get; set; } = 0x0495;
        public ushort ChipRevision { get; set; } = 0x2001;
        public byte OtaVersionMajor { get; set; } = 1;
        public byte OtaVersionMinor { get; set; } = 1;
        public bool Reachable { get; set; } = true;
        public bool InBootloader { get; set; }

        public SimulatedPeripheral Application { get; }
        public SimulatedPeripheral Bootloader { get; }

        /// <summary>
        /// Image type of the last start (0 application, 1 stack), or null before any start.
        /// </summary>
        public int? ImageType { get; private set; }

        /// <summary>
        /// Firmware bytes written since the last start.
        /// </summary>
        public byte[] Firmware => firmware.ToArray();

        /// <summary>
        /// Whether the image of the last start was activated.
        /// </summary>
        public bool Activated { get; private set; }

        /// <summary>
        /// System info in its 18-byte layout.
        /// </summary>
        private byte[] SystemInfo()
        {
            var data = new byte[] { OtaVersionMajor, OtaVersionMinor, 0x01, 0x01, 0, 0, 0, 0, 0, 0, 0, 0, 1, 17, 0, 1, 2, 0 };
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), UniqueId);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), ChipId);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10), ChipRevision);
            return data;
        }

        private AdvertiseInfoList Advertisement()
        {
            var list = new AdvertiseInfoList();
            if (st)
            {
                list.Add(new AdvertiseInfoUtf8(AdvertiseInfoType.CompleteLocalName, "STM_OTA"));
            }
            else
            {
                // bytes 4 to 7 hold the unique ID, as in the system info
                list.Add(new AdvertiseInfoManufacturerSpecificData(SystemInfo().Take(8).ToArray()));
            }
            return list;
        }

        private void OnRequest(byte[] data)
        {
            var reboot = st ? new byte[] { 0x01 } : new byte[] { 0x70, 0xA1, 0x8E, 0x6E };
            if (data.SequenceEqual(reboot))
            {
                Reset(true);
            }
        }

        private void OnControl(byte[] data)
        {
            if (st ? data[0] == 0x02 : data[0] == 0x10 || data[0] == 0x11)
            {
                ImageType = st ? data[1] : data[0] - 0x10;
                firmware.Clear();
                Activated = false;
            }
            else if (data[0] == (st ? 0x07 : 0x20))
            {
                Activated = true;
                Reset(false);
            }
        }

        private void Reset(bool bootloader)
        {
            var running = InBootloader ? Bootloader : Application;
            InBootloader = bootloader;
            running.DropLink();
        }
    }
}
