// Stand-in for the BLE adapter and the links to remote devices, which this machine does not
// have: a simulated central and peripherals whose characteristics hand reads and writes on to
// a simulated device (see SimulatedOtaDevice).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Arendi.BleLibrary;
using Arendi.BleLibrary.Extention;
using Arendi.BleLibrary.Local;
using Arendi.BleLibrary.Remote;
using Arendi.BleLibrary.Service;
using Arendi.BleLibrary.Utility;

namespace Weltavia.OTA.Simulation
{
    /// <summary>
    /// Simulated central; a scan reports the peripherals that advertise at that moment.
    /// </summary>
    public class SimulatedCentral : ICentral
    {
        internal readonly List<SimulatedPeripheral> Peripherals = new List<SimulatedPeripheral>();
        private bool scanning;

        public event EventHandler<PeripheralDiscoveredEventArgs> PeripheralDiscovered = delegate { };

        public void StartScan()
        {
            Scan(null);
        }

        public void StartScan(Uuid serviceUuid)
        {
            Scan(serviceUuid);
        }

        public void StopScan()
        {
            scanning = false;
        }

        private void Scan(Uuid serviceUuid)
        {
            scanning = true;
            foreach (var peripheral in Peripherals.ToArray())
            {
                var advertisement = peripheral.AdvertiseInfoList;
                if (scanning && advertisement != null && (serviceUuid == null || serviceUuid.Equals(new Uuid(peripheral.AdvertisedServiceUuid))))
                {
                    PeripheralDiscovered(this, new PeripheralDiscoveredEventArgs(peripheral, advertisement));
                }
            }
        }
    }

    /// <summary>
    /// Simulated peripheral, reachable while the device says so.
    /// </summary>
    public class SimulatedPeripheral : IPeripheral, IEnhancedPeripheral
    {
        private readonly Func<bool> reachable;
        private readonly Func<AdvertiseInfoList> advertisement;
        private readonly List<SimulatedService> services = new List<SimulatedService>();

        public SimulatedPeripheral(string name, SimulatedCentral central, Func<bool> reachable, string advertisedServiceUuid = null, Func<AdvertiseInfoList> advertisement = null)
        {
            Name = name;
            Central = central;
            AdvertisedServiceUuid = advertisedServiceUuid;
            this.reachable = reachable;
            this.advertisement = advertisement;
            central.Peripherals.Add(this);
        }

        public string Name { get; }
        public bool IsConnected { get; private set; }
        public int MaxWriteLength { get; set; } = 244;
        public ICentral Central { get; }
        public IPeripheral Peripheral => this;
        public string AdvertisedServiceUuid { get; }

        /// <summary>
        /// What the peripheral advertises now, or null when it does not.
        /// </summary>
        public AdvertiseInfoList AdvertiseInfoList => reachable() && advertisement != null ? advertisement() : null;

        public event EventHandler<DisconnectedEventArgs> Disconnected = delegate { };

        public SimulatedService AddService(string uuid)
        {
            var service = new SimulatedService(this, uuid);
            services.Add(service);
            return service;
        }

        public void Connect(int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!reachable())
            {
                throw new BleException(BleResult.ConnectionTimeout);
            }
            IsConnected = true;
        }

        public void Disconnect(int timeout)
        {
            DropLink();
        }

        public void Disconnect(int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            DropLink();
        }

        /// <summary>
        /// Drops the link, as a reset of the device does.
        /// </summary>
        public void DropLink()
        {
            if (IsConnected)
            {
                IsConnected = false;
                Disconnected(this, new DisconnectedEventArgs());
            }
        }

        /// <summary>
        /// Performs no discovery and ignores the timeout, because the services exist from
        /// construction; a real peripheral learns its services from the remote device during
        /// discovery.
        /// </summary>
        public void DiscoverServices(int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        public IService FindService(string uuid)
        {
            return services.Find(service => SameUuid(service.Uuid, uuid));
        }

        public ICharacteristic FindCharacteristic(string uuid)
        {
            return services.Select(service => service.GetCharacteristic(uuid)).FirstOrDefault(characteristic => characteristic != null);
        }

        /// <summary>
        /// This method, UpdatePhy, UpdateParameter and ExchangeAttMtu only check for cancellation
        /// and change nothing, not even MaxWriteLength, whereas a real link negotiates these values
        /// with the remote device.
        /// </summary>
        public void UpdateDataLength(DataLengthSet dataLengthSet, int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        public void UpdatePhy(PhySet phySet, int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        public void UpdateParameter(ParameterSet parameterSet, int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        public void ExchangeAttMtu(int clientRxMtu, int timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        internal static bool SameUuid(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Simulated GATT service.
    /// </summary>
    public class SimulatedService : IService
    {
        private readonly SimulatedPeripheral peripheral;
        private readonly List<SimulatedCharacteristic> characteristics = new List<SimulatedCharacteristic>();

        public SimulatedService(SimulatedPeripheral peripheral, string uuid)
        {
            this.peripheral = peripheral;
            Uuid = uuid;
        }

        public string Uuid { get; }

        /// <summary>
        /// Adds a characteristic; a null read or write means that it does not support it.
        /// </summary>
        public void AddCharacteristic(string uuid, Func<byte[]> read, Action<byte[]> write)
        {
            characteristics.Add(new SimulatedCharacteristic(peripheral, uuid, read, write));
        }

        public ICharacteristic GetCharacteristic(string uuid)
        {
            return characteristics.Find(characteristic => SimulatedPeripheral.SameUuid(characteristic.Uuid, uuid));
        }
    }

    /// <summary>
    /// Simulated characteristic: a read returns the device's value, a write hands the bytes to
    /// the device.
    /// </summary>
    public class SimulatedCharacteristic : ICharacteristic
    {
        private readonly SimulatedPeripheral peripheral;
        private readonly Func<byte[]> read;
        private readonly Action<byte[]> write;

        public SimulatedCharacteristic(SimulatedPeripheral peripheral, string uuid, Func<byte[]> read, Action<byte[]> write)
        {
            this.peripheral = peripheral;
            this.read = read;
            this.write = write;
            Uuid = uuid;
        }

        public string Uuid { get; }

        public byte[] ReadData(int timeout)
        {
            return ReadData(timeout, CancellationToken.None);
        }

        public byte[] ReadData(int timeout, CancellationToken cancellationToken)
        {
            Check(read, cancellationToken);
            return read();
        }

        public void WriteData(byte[] data, WriteType writeType, int timeout)
        {
            WriteData(data, writeType, timeout, CancellationToken.None);
        }

        public void WriteData(byte[] data, WriteType writeType, int timeout, CancellationToken cancellationToken)
        {
            Check(write, cancellationToken);
            write(data);
        }

        /// <summary>
        /// Enabling notifications or indications does nothing here, and no simulated characteristic
        /// ever sends one, whereas a real link writes the setting to the remote device.
        /// </summary>
        public void ChangeNotification(bool enable, int timeout)
        {
        }

        public void ChangeIndication(bool enable, int timeout)
        {
        }

        private void Check(Delegate operation, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!peripheral.IsConnected)
            {
                throw new BleException(BleResult.Failed);
            }
            if (operation == null)
            {
                throw new BleException(BleResult.NotSupported);
            }
        }
    }
}
