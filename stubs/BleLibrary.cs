// Stand-in for Arendi.BleLibrary, which no registry serves: only the members that
// Weltavia.OTA.Library calls, written from those calls, plus what the simulated device needs.
using System;
using System.Collections.Generic;
using System.Threading;
using Arendi.BleLibrary.Local;
using Arendi.BleLibrary.Remote;
using Arendi.BleLibrary.Service;
using Arendi.BleLibrary.Utility;

namespace Arendi.BleLibrary
{
    /// <summary>
    /// Result of a BLE operation.
    /// </summary>
    public enum BleResult
    {
        Ok,
        Unknown,
        Failed,
        NotFound,
        ConnectionDenied,
        ConnectionTimeout,
        NotSupported
    }

    /// <summary>
    /// Exception carrying the result of a failed BLE operation.
    /// </summary>
    public class BleException : Exception
    {
        public BleResult Result { get; }

        public BleException(BleResult result)
            : base(string.Format("BLE operation failed ({0})", result))
        {
            Result = result;
        }
    }

    /// <summary>
    /// Kind of characteristic write.
    /// </summary>
    public enum WriteType
    {
        WithRequest,
        NoRequest
    }

    /// <summary>
    /// BLE UUID; two UUIDs are equal whatever the case of their text.
    /// </summary>
    public class Uuid
    {
        private readonly string value;

        public Uuid(string value)
        {
            this.value = value;
        }

        public override bool Equals(object obj)
        {
            return obj is Uuid other && string.Equals(value, other.value, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(value);
        }
    }

    /// <summary>
    /// Physical layer.
    /// </summary>
    public enum Phy
    {
        Phy1M,
        Phy2M
    }

    /// <summary>
    /// Requested physical layers.
    /// </summary>
    public class PhySet
    {
        public Phy RxPhy { get; }
        public Phy TxPhy { get; }

        public PhySet(Phy rxPhy, Phy txPhy)
        {
            RxPhy = rxPhy;
            TxPhy = txPhy;
        }
    }

    /// <summary>
    /// Requested data length.
    /// </summary>
    public class DataLengthSet
    {
        public int MaxRxOctets { get; }
        public int MaxTxOctets { get; }

        public DataLengthSet(int maxRxOctets, int maxTxOctets)
        {
            MaxRxOctets = maxRxOctets;
            MaxTxOctets = maxTxOctets;
        }
    }

    /// <summary>
    /// Requested connection parameters.
    /// </summary>
    public class ParameterSet
    {
        public int Interval { get; }
        public int Latency { get; }
        public int Timeout { get; }

        public ParameterSet(int interval, int latency, int timeout)
        {
            Interval = interval;
            Latency = latency;
            Timeout = timeout;
        }
    }

    /// <summary>
    /// Arguments of a dropped link.
    /// </summary>
    public class DisconnectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Arguments of a peripheral found by a scan.
    /// </summary>
    public class PeripheralDiscoveredEventArgs : EventArgs
    {
        public IPeripheral Peripheral { get; }
        public AdvertiseInfoList AdvertiseInfoList { get; }

        public PeripheralDiscoveredEventArgs(IPeripheral peripheral, AdvertiseInfoList advertiseInfoList)
        {
            Peripheral = peripheral;
            AdvertiseInfoList = advertiseInfoList;
        }
    }
}

namespace Arendi.BleLibrary.Utility
{
    /// <summary>
    /// Type of an advertising data entry.
    /// </summary>
    public enum AdvertiseInfoType
    {
        CompleteLocalName,
        ManufacturerSpecificData
    }

    /// <summary>
    /// Advertising data entry.
    /// </summary>
    public class AdvertiseInfo
    {
        public AdvertiseInfoType Type { get; }

        public AdvertiseInfo(AdvertiseInfoType type)
        {
            Type = type;
        }
    }

    /// <summary>
    /// Advertising data entry holding text.
    /// </summary>
    public class AdvertiseInfoUtf8 : AdvertiseInfo
    {
        public string Text { get; }

        public AdvertiseInfoUtf8(AdvertiseInfoType type, string text)
            : base(type)
        {
            Text = text;
        }
    }

    /// <summary>
    /// Manufacturer specific advertising data.
    /// </summary>
    public class AdvertiseInfoManufacturerSpecificData : AdvertiseInfo
    {
        public byte[] CompanyData { get; }

        public AdvertiseInfoManufacturerSpecificData(byte[] companyData)
            : base(AdvertiseInfoType.ManufacturerSpecificData)
        {
            CompanyData = companyData;
        }
    }

    /// <summary>
    /// Advertising data of a peripheral.
    /// </summary>
    public class AdvertiseInfoList : List<AdvertiseInfo>
    {
        /// <summary>
        /// Gives the first entry of the type, or null.
        /// </summary>
        public T Find<T>(AdvertiseInfoType type) where T : AdvertiseInfo
        {
            return Find(info => info.Type == type) as T;
        }
    }
}

namespace Arendi.BleLibrary.Local
{
    /// <summary>
    /// Local BLE adapter in the central role.
    /// </summary>
    public interface ICentral
    {
        event EventHandler<PeripheralDiscoveredEventArgs> PeripheralDiscovered;
        void StartScan();
        void StartScan(Uuid serviceUuid);
        void StopScan();
    }
}

namespace Arendi.BleLibrary.Remote
{
    /// <summary>
    /// Remote BLE device.
    /// </summary>
    public interface IPeripheral
    {
        string Name { get; }
        bool IsConnected { get; }
        int MaxWriteLength { get; }
        ICentral Central { get; }
        event EventHandler<DisconnectedEventArgs> Disconnected;
        void Connect(int timeout, CancellationToken cancellationToken);
        void Disconnect(int timeout);
        void Disconnect(int timeout, CancellationToken cancellationToken);
        void DiscoverServices(int timeout, CancellationToken cancellationToken);
        IService FindService(string uuid);
        ICharacteristic FindCharacteristic(string uuid);
        void UpdateDataLength(DataLengthSet dataLengthSet, int timeout, CancellationToken cancellationToken);
        void UpdatePhy(PhySet phySet, int timeout, CancellationToken cancellationToken);
        void UpdateParameter(ParameterSet parameterSet, int timeout, CancellationToken cancellationToken);
        void ExchangeAttMtu(int clientRxMtu, int timeout, CancellationToken cancellationToken);
    }
}

namespace Arendi.BleLibrary.Service
{
    /// <summary>
    /// GATT service of a remote device.
    /// </summary>
    public interface IService
    {
        ICharacteristic GetCharacteristic(string uuid);
    }

    /// <summary>
    /// GATT characteristic of a remote device.
    /// </summary>
    public interface ICharacteristic
    {
        byte[] ReadData(int timeout);
        byte[] ReadData(int timeout, CancellationToken cancellationToken);
        void WriteData(byte[] data, WriteType writeType, int timeout);
        void WriteData(byte[] data, WriteType writeType, int timeout, CancellationToken cancellationToken);
        void ChangeNotification(bool enable, int timeout);
        void ChangeIndication(bool enable, int timeout);
    }
}

namespace Arendi.BleLibrary.Extention
{
    /// <summary>
    /// Peripheral handed to an update provider.
    /// </summary>
    public interface IEnhancedPeripheral
    {
        IPeripheral Peripheral { get; }
    }

    /// <summary>
    /// Firmware update of a peripheral.
    /// </summary>
    public interface IUpdateProvider
    {
        void Update(IEnhancedPeripheral dfuPeripheral, object source, object dfuOptions, CancellationToken cancellationToken);
    }
}
