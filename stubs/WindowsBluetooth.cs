// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth and its GATT
// profile, Windows.Devices.Enumeration, Windows.Storage.Streams, Windows.Foundation), which net48
// gets only from a package not served here and which needs Windows' Bluetooth stack and a
// scanner. It keeps a static set of scanners in range; the members marked "scanner's side" let
// a caller play the scanner. Async calls return Task<T>, which the project's awaits accept; the
// device search completes on the thread pool, as the real one does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;

        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public sealed class DataWriter
    {
        private List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            _bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }
    }

    public sealed class DataReader : IDisposable
    {
        private ByteBuffer _buffer;
        private int _position;

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader() { _buffer = (ByteBuffer)buffer };
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_buffer.Bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = _buffer;
            _buffer = null;
            return buffer;
        }

        public void Dispose()
        {
            _buffer = null;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformationPairing
    {
        public bool IsPaired { get; internal set; }
    }

    public sealed class DeviceInformation
    {
        public string Id { get; internal set; }
        public DeviceInformationPairing Pairing { get; internal set; }

        /// <summary>
        /// Lists the scanners in range; the only selector used is BluetoothLEDevice's.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter)
        {
            return Task.Run(() => (IReadOnlyList<DeviceInformation>)Windows.Devices.Bluetooth.BluetoothLEDevice.InRange().Select(d => d.DeviceInformation).ToList());
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private static readonly object _rangeLock = new object();
        private static readonly List<BluetoothLEDevice> _inRange = new List<BluetoothLEDevice>();
        private static int _lastId = 0;

        private readonly List<GattDeviceService> _services;

        /// <summary>
        /// Scanner's side: a scanner, out of range until PutInRange.
        /// </summary>
        public BluetoothLEDevice(string name, bool isPaired, params GattDeviceService[] services)
        {
            Name = name;
            _services = services.ToList();
            foreach (GattCharacteristic characteristic in services.SelectMany(s => s.Characteristics))
            {
                characteristic.Device = this;
            }
            lock (_rangeLock)
            {
                DeviceInformation = new DeviceInformation()
                {
                    Id = "BluetoothLE#" + (++_lastId),
                    Pairing = new DeviceInformationPairing() { IsPaired = isPaired }
                };
            }
        }

        public string Name { get; private set; }
        public DeviceInformation DeviceInformation { get; private set; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelector()
        {
            return "BluetoothLEDevice";
        }

        /// <summary>
        /// The scanner with that Id, or null when it is not in range.
        /// </summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return Task.FromResult(InRange().FirstOrDefault(d => d.DeviceInformation.Id == deviceId));
        }

        /// <summary>
        /// Connects to a scanner in range and lists its services; out of range it lists none.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            bool inRange = InRange().Contains(this);
            if (inRange)
            {
                SetConnectionStatus(BluetoothConnectionStatus.Connected);
            }
            return Task.FromResult(new GattDeviceServicesResult()
            {
                Services = inRange ? _services.ToList() : new List<GattDeviceService>()
            });
        }

        /// <summary>
        /// Drops the link; a later GetGattServicesAsync connects again.
        /// </summary>
        public void Dispose()
        {
            SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
        }

        /// <summary>
        /// Scanner's side.
        /// </summary>
        public void PutInRange()
        {
            lock (_rangeLock)
            {
                _inRange.Add(this);
            }
        }

        /// <summary>
        /// Scanner's side: the link drops and the scanner leaves the list.
        /// </summary>
        public void TakeOutOfRange()
        {
            lock (_rangeLock)
            {
                _inRange.Remove(this);
            }
            SetConnectionStatus(BluetoothConnectionStatus.Disconnected);
        }

        internal static List<BluetoothLEDevice> InRange()
        {
            lock (_rangeLock)
            {
                return _inRange.ToList();
            }
        }

        private void SetConnectionStatus(BluetoothConnectionStatus status)
        {
            if (ConnectionStatus != status)
            {
                ConnectionStatus = status;
                TypedEventHandler<BluetoothLEDevice, object> handler = ConnectionStatusChanged;
                if (handler != null)
                {
                    handler(this, null);
                }
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1,
    }

    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
    }

    public enum GattWriteOption
    {
        WriteWithoutResponse = 1,
    }

    public sealed class GattSession
    {
        /// <summary>
        /// The default ATT MTU; a write without response carries at most 3 bytes less.
        /// </summary>
        public ushort MaxPduSize { get; private set; } = 23;

#pragma warning disable 67 // the stand-in's link never changes its payload size
        public event TypedEventHandler<GattSession, object> MaxPduSizeChanged;
#pragma warning restore 67
    }

    public sealed class GattDeviceServicesResult
    {
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        internal readonly List<GattCharacteristic> Characteristics;

        /// <summary>
        /// Scanner's side: a service of a scanner.
        /// </summary>
        public GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics.ToList();
            Session = new GattSession();
            foreach (GattCharacteristic characteristic in characteristics)
            {
                characteristic.Session = Session;
            }
        }

        public Guid Uuid { get; private set; }
        public GattSession Session { get; private set; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return Task.FromResult(new GattCharacteristicsResult() { Characteristics = Characteristics.ToList() });
        }

        /// <summary>
        /// Releases nothing: the link belongs to the device.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly object _valueLock = new object();
        private readonly List<byte> _written = new List<byte>();
        private bool _notifying = false;

        internal Windows.Devices.Bluetooth.BluetoothLEDevice Device;
        internal GattSession Session;

        /// <summary>
        /// Scanner's side: a characteristic of a scanner's service.
        /// </summary>
        public GattCharacteristic(Guid uuid, GattCharacteristicProperties properties)
        {
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            _notifying = IsConnected() && CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify);
            return Task.FromResult(_notifying ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable);
        }

        /// <summary>
        /// Hands the bytes to the scanner while connected; a write without response longer than the
        /// session's payload fails.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            lock (_valueLock)
            {
                if (!IsConnected())
                {
                    return Task.FromResult(GattCommunicationStatus.Unreachable);
                }
                if (writeOption == GattWriteOption.WriteWithoutResponse && value.Length > Session.MaxPduSize - 3)
                {
                    return Task.FromResult(GattCommunicationStatus.ProtocolError);
                }
                _written.AddRange(((ByteBuffer)value).Bytes);
                return Task.FromResult(GattCommunicationStatus.Success);
            }
        }

        /// <summary>
        /// Scanner's side: notifies the bytes to a subscribed client while connected.
        /// </summary>
        public void Notify(byte[] value)
        {
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler = ValueChanged;
            if (_notifying && IsConnected() && handler != null)
            {
                handler(this, new GattValueChangedEventArgs() { CharacteristicValue = new ByteBuffer((byte[])value.Clone()) });
            }
        }

        /// <summary>
        /// Scanner's side: takes the bytes written to this characteristic since the last call.
        /// </summary>
        public byte[] TakeWritten()
        {
            lock (_valueLock)
            {
                byte[] written = _written.ToArray();
                _written.Clear();
                return written;
            }
        }

        private bool IsConnected()
        {
            return Device != null && Device.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected;
        }
    }
}
