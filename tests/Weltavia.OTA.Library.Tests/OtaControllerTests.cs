/*
 * Drives OtaController.Update, UpdateAsync and the IUpdateProvider entry point against
 * SimulatedOtaDevice. Each test then checks what the device received: the firmware bytes with
 * their padding, the image type it was started with and whether it was activated. xUnit creates a
 * new instance for each test, so the controller, the recorded Progress events and the Completed
 * arguments start empty. The constructor subscribes both handlers before any update runs. Devices
 * are built from an OtaServiceDefinition, so the simulated UUIDs match the ones the controller is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Arendi.BleLibrary;
using Arendi.BleLibrary.Extention;
using Weltavia.OTA.Simulation;
using Xunit;

namespace Weltavia.OTA.Library.Tests
{
    /// <summary>
    /// Updates through OtaController against the simulated device.
    /// </summary>
    public class OtaControllerTests
    {
        private readonly OtaController controller = new OtaController();
        private readonly List<OtaProgressEventArgs> progress = new List<OtaProgressEventArgs>();
        /// <summary>
        /// Only the latest Completed arguments are kept, so a test that runs several updates must
        /// check this field after each one.
        /// </summary>
        private OtaCompletedEventArgs completed;

        public OtaControllerTests()
        {
            controller.Progress += (sender, e) => progress.Add(e);
            controller.Completed += (sender, e) => completed = e;
        }

        private static SimulatedOtaDevice Device(OtaServiceDefinition uuids, bool st = false, SimulatedCentral central = null)
        {
            // A null system info UUID in the definition gives a device without that
            // characteristic. Without a given central each device gets its own, so only a shared
            // central puts two devices in one scan.
            return new SimulatedOtaDevice(central ?? new SimulatedCentral(), st, uuids.ServiceUuid, uuids.CharacteristicOtaRequestUuid,
                uuids.CharacteristicSystemInfoUuid, uuids.CharacteristicControlUuid, uuids.CharacteristicConfirmationUuid, uuids.CharacteristicDataUuid);
        }

        private static OtaFile FirmwareFile(int length, OtaFirmwareImageType type = OtaFirmwareImageType.Application)
        {
            // The cast wraps, so byte 256 becomes 0 and the pattern repeats every 256 bytes.
            return new OtaFile(type, Enumerable.Range(1, length).Select(i => (byte)i).ToArray());
        }

        /// <summary>
        /// The firmware followed by zeros up to a full block.
        /// </summary>
        private static byte[] Padded(OtaFile file, int blockSize)
        {
            int length = file.Image.Firmware.Length;
            // For 5000 bytes and 244-byte blocks, 5000 % 244 = 120, so 124 zeros are appended,
            // giving 5124 bytes or 21 blocks. The outer % makes an exact multiple get no padding
            // instead of a whole extra block.
            return file.Image.Firmware.Concat(new byte[(blockSize - length % blockSize) % blockSize]).ToArray();
        }

        [Fact]
        public void WeltaviaUpdateFromApplicationSendsPaddedBlocksAndActivates()
        {
            var device = Device(new OtaServiceDefinition());
            var file = FirmwareFile(5000);

            controller.Update(device.Application, file, new OtaOptions { EnableBleFlowControl = true });

            Assert.True(completed.Success);
            Assert.True(device.Activated);
            Assert.Equal(0, device.ImageType);
            Assert.Equal(Padded(file, 244), device.Firmware);
            Assert.Contains(progress, e => e.Status == OtaStatus.EnterBootloader);
            // Progress of the transfer counts firmware bytes, not padded bytes, so the last
            // TransmitFirmware event must show 5000 of 5000.
            var last = progress.Last(e => e.Status == OtaStatus.TransmitFirmware);
            Assert.Equal(5000, last.Total);
            Assert.Equal(last.Total, last.Index);
        }

        [Fact]
        public void StUpdateRebootsAndSendsTwentyByteBlocks()
        {
            var device = Device(new OtaServiceDefinition(OtaVariant.St), st: true);
            var file = FirmwareFile(1010);

            controller.Update(device.Application, file, new OtaOptions { Variant = OtaVariant.St, ServiceDefinition = new OtaServiceDefinition(OtaVariant.St) });

            Assert.True(completed.Success);
            Assert.True(device.Activated);
            Assert.Equal(0, device.ImageType);
            // 1010 % 20 = 10, so 10 zeros pad the firmware to 1020 bytes, which is 51 blocks of
            // 20.
            Assert.Equal(Padded(file, 20), device.Firmware);
            Assert.Contains(progress, e => e.Status == OtaStatus.EnterBootloader);
        }

        [Fact]
        public void StackImageUpdateStartsAStackImage()
        {
            var device = Device(new OtaServiceDefinition());

            controller.Update(device.Application, FirmwareFile(100, OtaFirmwareImageType.Stack));

            Assert.True(device.Activated);
            // The device records the image type from the start command, so 1 shows that a Stack
            // file was started as a stack image.
            Assert.Equal(1, device.ImageType);
        }

        [Fact]
        public void ConnectDelayFollowsEnterBootloaderAndWaits()
        {
            var device = Device(new OtaServiceDefinition());
            var stopwatch = Stopwatch.StartNew();

            controller.Update(device.Application, FirmwareFile(100), new OtaOptions { DelayAfterDisconnect = 300 });

            Assert.True(completed.Success);
            // An elapsed time of at least DelayAfterDisconnect shows the delay is really waited,
            // and ConnectDelay must be the very next status after EnterBootloader.
            Assert.True(stopwatch.ElapsedMilliseconds >= 300);
            var statuses = progress.Select(e => e.Status).ToList();
            Assert.Equal(OtaStatus.ConnectDelay, statuses[statuses.IndexOf(OtaStatus.EnterBootloader) + 1]);
        }

        [Fact]
        public void DeviceInBootloaderWithCustomUuidsIsUpdatedWithoutReboot()
        {
            var uuids = new OtaServiceDefinition("0000AA00-1111-2222-3333-444455556666", "0000AA01-1111-2222-3333-444455556666",
                "0000AA02-1111-2222-3333-444455556666", "0000AA03-1111-2222-3333-444455556666", "0000AA04-1111-2222-3333-444455556666");
            var device = Device(uuids);
            device.InBootloader = true;
            var file = FirmwareFile(50);

            // The device already runs its bootloader and the update targets that peripheral, so no
            // reboot is needed. The five custom UUIDs must be used to find the service. 50 bytes
            // pad to 60 in 20-byte blocks.
            controller.Update(device.Bootloader, file, new OtaOptions { ServiceDefinition = uuids });

            Assert.True(completed.Success);
            Assert.True(device.Activated);
            Assert.Equal(Padded(file, 20), device.Firmware);
            Assert.DoesNotContain(progress, e => e.Status == OtaStatus.EnterBootloader);
        }

        [Fact]
        public void ApplicationWithoutSystemInfoIsRebootedAndItsBootloaderFound()
        {
            var uuids = new OtaServiceDefinition { CharacteristicSystemInfoUuid = null };
            var device = Device(uuids);
            var file = FirmwareFile(50);

            // The test expects 20-byte blocks without the system info characteristic, and the
            // controller must still reboot the application and find its bootloader.
            controller.Update(device.Application, file, new OtaOptions { ServiceDefinition = uuids });

            Assert.True(completed.Success);
            Assert.True(device.Activated);
            Assert.Equal(Padded(file, 20), device.Firmware);
        }

        [Fact]
        public void FailuresAreReportedByCompletedAndThrown()
        {
            var stDevice = Device(new OtaServiceDefinition(OtaVariant.St), st: true);
            // Without options the controller finds no compatible service on the ST application,
            // reports NoCompatibleServiceFound and throws OtaFailureException.
            Assert.Throws<OtaFailureException>(() => controller.Update(stDevice.Application, FirmwareFile(10)));
            Assert.Equal(OtaFailure.NoCompatibleServiceFound, completed.Failure);

            var unreachable = Device(new OtaServiceDefinition());
            unreachable.Reachable = false;
            // An unreachable peripheral makes Connect throw BleException, which reaches the caller
            // unchanged while Completed reports UnableToConnect.
            Assert.Throws<BleException>(() => controller.Update(unreachable.Application, FirmwareFile(10)));
            Assert.Equal(OtaFailure.UnableToConnect, completed.Failure);

            var cut20 = Device(new OtaServiceDefinition());
            cut20.ChipId = 0x0495;
            cut20.ChipRevision = 0x2000;
            // Assert.Throws requires exactly Exception, not a subclass. A null ImageType shows the
            // device never received a start command.
            Assert.Throws<Exception>(() => controller.Update(cut20.Application, FirmwareFile(10, OtaFirmwareImageType.Stack)));
            Assert.Equal(OtaFailure.UnknownError, completed.Failure);
            Assert.Null(cut20.ImageType);
        }

        /// <summary>
        /// A cancel while rebooting into the bootloader, and one after the first block is sent.
        /// </summary>
        [Theory]
        [InlineData(OtaStatus.EnterBootloader, 0)]
        [InlineData(OtaStatus.TransmitFirmware, 244)]
        public void CancelEndsAsCancelled(OtaStatus cancelAt, int bytesSent)
        {
            var device = Device(new OtaServiceDefinition());
            var cancellation = new CancellationTokenSource();
            // Cancels on the event that matches the case: EnterBootloader at index 0, or
            // TransmitFirmware once 244 bytes, one block, have been sent.
            controller.Progress += (sender, e) =>
            {
                if (e.Status == cancelAt && e.Index == bytesSent) cancellation.Cancel();
            };

            Assert.Throws<OperationCanceledException>(() => controller.Update(device.Application, FirmwareFile(1000), null, cancellation.Token));

            Assert.Equal(OtaFailure.Cancelled, completed.Failure);
            // The firmware length equal to bytesSent shows no block was written after the cancel,
            // and Activated stays false.
            Assert.Equal(bytesSent, device.Firmware.Length);
            Assert.False(device.Activated);
        }

        [Fact]
        public async Task UpdateAsyncCompletesAnUpdate()
        {
            var device = Device(new OtaServiceDefinition());
            var file = FirmwareFile(300);

            await controller.UpdateAsync(device.Application, file, new OtaOptions(), CancellationToken.None);

            Assert.True(completed.Success);
            // 300 % 244 = 56, so 188 zeros pad the firmware to 488 bytes, which is two blocks of
            // 244.
            Assert.Equal(Padded(file, 244), device.Firmware);
        }

        [Fact]
        public void UpdateProviderUpdatesAnEnhancedPeripheral()
        {
            var device = Device(new OtaServiceDefinition());
            var file = FirmwareFile(300);
            IUpdateProvider provider = controller;

            // Goes through the IUpdateProvider interface, whose file and options parameters are
            // typed object, with the SimulatedPeripheral passed as IEnhancedPeripheral.
            provider.Update(device.Application, file, new OtaOptions(), CancellationToken.None);

            Assert.True(device.Activated);
            Assert.Equal(Padded(file, 244), device.Firmware);
        }

        [Theory]
        [InlineData(0, 244, 244, 20)]
        [InlineData(1, 300, 500, 244)]
        [InlineData(1, 100, 244, 100)]
        [InlineData(1, 244, 50, 50)]
        public void BlockSizeFollowsOtaVersionAndWriteLengths(byte otaVersionMinor, int peripheralMaxWriteLength, int optionsMaxWriteLength, int blockSize)
        {
            var device = Device(new OtaServiceDefinition());
            device.InBootloader = true;
            device.OtaVersionMinor = otaVersionMinor;
            device.Bootloader.MaxWriteLength = peripheralMaxWriteLength;

            // A firmware of blockSize + 1 bytes pads to exactly two blocks, so the received length
            // reveals the block size. The cases expect 20 with OTA minor version 0, and otherwise
            // the smallest of 244 and the two MaxWriteLength values. For example, 300 and 500 give
            // 244, and 244 and 50 give 50.
            controller.Update(device.Bootloader, FirmwareFile(blockSize + 1), new OtaOptions { MaxWriteLength = optionsMaxWriteLength });

            Assert.Equal(2 * blockSize, device.Firmware.Length);
        }

        [Fact]
        public void BootloaderWithMatchingUniqueIdIsUpdated()
        {
            var central = new SimulatedCentral();
            var other = Device(new OtaServiceDefinition(), central: central);
            other.UniqueId = 1;
            other.InBootloader = true;
            var device = Device(new OtaServiceDefinition(), central: central);
            device.UniqueId = 2;

            // Another device, already in its bootloader with unique ID 1, shares the central. The
            // update must find the bootloader of the device with unique ID 2, which each
            // bootloader advertises, and leave the other device untouched.
            controller.Update(device.Application, FirmwareFile(100));

            Assert.True(device.Activated);
            // 100 bytes pad with 144 zeros to one 244-byte block.
            Assert.Equal(100 + 144, device.Firmware.Length);
            Assert.Empty(other.Firmware);
        }
    }
}
