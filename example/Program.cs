/*
 * Reads the firmware file named by the first argument and builds a simulated device. The device
 * speaks the ST protocol when any argument is "st" and the Weltavia protocol otherwise.
 * OtaController.Update then runs on the device's application peripheral while progress and
 * completion events are printed. The exit code comes from the device: 0 when it reports the image
 * activated, and 1 otherwise, including when the file cannot be read.
 */
using System;
using System.IO;
using System.Linq;
using Weltavia.OTA.Library;
using Weltavia.OTA.Simulation;

namespace Weltavia.OTA.Library.Example
{
    /// <summary>
    /// Updates a simulated device with a firmware file: &lt;firmware.bin&gt; [st] [stack]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            byte[] firmware;
            try
            {
                // With no arguments the empty path makes ReadAllBytes throw, so the later use of
                // args[0] is only reached when an argument exists.
                firmware = File.ReadAllBytes(args.Length > 0 ? args[0] : "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot read firmware file: " + ex.Message);
                return 1;
            }

            bool st = args.Contains("st");
            var variant = st ? OtaVariant.St : OtaVariant.Weltavia;
            var type = args.Contains("stack") ? OtaFirmwareImageType.Stack : OtaFirmwareImageType.Application;
            var options = new OtaOptions { Variant = variant, ServiceDefinition = new OtaServiceDefinition(variant) };
            var uuids = options.ServiceDefinition;
            // The device takes its UUIDs from the same service definition as the options, so the
            // controller and the device look for the same service and characteristics.
            var device = new SimulatedOtaDevice(new SimulatedCentral(), st, uuids.ServiceUuid, uuids.CharacteristicOtaRequestUuid,
                uuids.CharacteristicSystemInfoUuid, uuids.CharacteristicControlUuid, uuids.CharacteristicConfirmationUuid, uuids.CharacteristicDataUuid);

            var controller = new OtaController();
            controller.Progress += (sender, e) => Console.WriteLine(e.Total > 0 ? $"{e.Status} {e.Index}/{e.Total}" : e.Status.ToString());
            controller.Completed += (sender, e) => Console.WriteLine("Completed: " + (e.Success ? "success" : e.Failure.ToString()));
            try
            {
                controller.Update(device.Application, new OtaFile(type, firmware, Path.GetFileName(args[0])), options);
            }
            catch (Exception)
            {
                // Completed has told the failure
            }
            Console.WriteLine($"Device received {device.Firmware.Length} bytes, image type {device.ImageType}, activated: {device.Activated}");
            return device.Activated ? 0 : 1;
        }
    }
}
