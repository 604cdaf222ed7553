/*
 * Bridges a native port handle to a paired BLE peripheral, moving bytes both ways. GetDeviceHandle
 * opens the handle for the configured COM name and starts a thread running OnBLEConnect. That loop
 * repeatedly tears the link down and reconnects through ConnectBLE. While connected it polls every
 * 10 ms: bytes queued by the notification handler are written to the port, and bytes read from the
 * port go to the write characteristic. Event handlers update the shared connection status, payload
 * size and receive queue from outside the loop, and CloseBLE ends the loop before releasing
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

using System.Threading;
using System.Threading.Tasks;

using System.Management;

using Windows.Storage.Streams;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace VallaDex
{
    /// <summary>
    /// Each instance bridges one COM name to one device name, both fixed at construction.
    /// </summary>
    public class KTBLEVSPService
    {
        /// <summary>
        /// Written to the receive characteristic's client configuration descriptor in ConnectBLE,
        /// so the peripheral sends notifications rather than indications.
        /// </summary>
        private const GattClientCharacteristicConfigurationDescriptorValue CHARACTERISTIC_NOTIFICATION_TYPE = GattClientCharacteristicConfigurationDescriptorValue.Notify;
        /// <summary>
        /// Write size used until a MaxPduSizeChanged event arrives; 20 is the BLE default ATT MTU
        /// of 23 minus the 3-byte header. ConnectBLE and DisconnectBLE reset _maxPayloadSize to it.
        /// </summary>
        private const int BLE_DEFAULT_PAYLOAD_SIZE = 20;

        // VSP Library
        private SafeFileHandle _fileHandle = null;
        /// <summary>
        /// Queue of byte arrays filled by Nordic_Characteristic_ValueChanged and drained by the
        /// bridge loop into the port.
        /// </summary>
        private RxBuffer _bleRxBuffer = null;
        private RxBuffer _bleTxBuffer = null;

        // BLE device information
        private BluetoothLEDevice _bleDevice = null;
        private GattDeviceService _nusService = null;
        private GattCharacteristic _rxGattCharacteristic = null;
        private GattCharacteristic _txGattCharacteristic = null;
        /// <summary>
        /// ConnectBLE reports success only when both flags are true: the receive characteristic's
        /// notify subscription succeeded and a writable transmit characteristic was found.
        /// </summary>
        private bool _rxCharFound = false;
        private bool _txCharFound = false;

        /// <summary>
        /// Runs OnBLEConnect; created by StartBLEOnConnectThread, then joined and cleared by
        /// StopBLEOnConnectThread.
        /// </summary>
        private Thread _bleOnConnectThread = null;
        /// <summary>
        /// Checked by the bridge loop on every outer pass and every inner poll. Only CloseBLE sets
        /// it, and nothing clears it, so a loop started again on this instance would end at once.
        /// </summary>
        private bool _isBLEDisposing = false;      

        /// <summary>
        /// Written by the bridge loop, DisconnectBLE and the ConnectionStatusChanged handler, so it
        /// holds whatever the last writer set; the loop sets Connected again on each 10 ms poll
        /// while the device reports Connected.
        /// </summary>
        private BluetoothConnectionStatus _bleConnectionStatus = BluetoothConnectionStatus.Disconnected;
        public BluetoothConnectionStatus BLEConnectionStatus
        {
            get
            {
                return _bleConnectionStatus;
            }
        }

        public delegate void SendMessage(String message);
        public event SendMessage sendMessageHandler;

        /// <summary>
        /// Identifies the characteristic written to in the port-to-BLE direction; ConnectBLE
        /// accepts it only if it supports Write or WriteWithoutResponse.
        /// </summary>
        private Guid NORDIC_UART_TX_CHARACTERISTIC_GUID = new Guid("{0x6E400002, 0xB5A3, 0xF393, {0xE0, 0xA9, 0xE5, 0x0E, 0x24, 0xDC, 0xCA, 0x9E}}");
        /// <summary>
        /// Identifies the characteristic whose notifications feed _bleRxBuffer; ConnectBLE accepts
        /// it only if it supports Notify.
        /// </summary>
        private Guid NORDIC_UART_RX_CHARACTERISTIC_GUID = new Guid("{0x6E400003, 0xB5A3, 0xF393, {0xE0, 0xA9, 0xE5, 0x0E, 0x24, 0xDC, 0xCA, 0x9E}}");

        /// <summary>
        /// Serializes the notification handler's copy into _bleRxBuffer when notifications overlap.
        /// </summary>
        private object _bleRxLock = new object();


        /// <summary>
        /// Compared with the upper-cased tail of each port entry, so it matches only when given in
        /// upper case, for example "COM7".
        /// </summary>
        private string _comPort = string.Empty;
        /// <summary>
        /// The full port list entry whose tail matched _comPort; it is passed to
        /// Native.GetKTPortHandle.
        /// </summary>
        private string _devicePath = string.Empty;
        /// <summary>
        /// Largest slice of a port read sent in one characteristic write; derived from the
        /// session's MaxPduSize when that changes.
        /// </summary>
        private ushort _maxPayloadSize = BLE_DEFAULT_PAYLOAD_SIZE;
        /// <summary>
        /// Matched exactly against BluetoothLEDevice.Name in ConnectBLE to choose among the paired
        /// devices.
        /// </summary>
        private string _deviceName = string.Empty;


        /// <summary>
        /// Only stores settings and creates the queues; no port or BLE work happens until
        /// GetDeviceHandle.
        /// </summary>
        public KTBLEVSPService(string comPort, string deviceName)
        {
            _comPort = comPort;
            _deviceName=deviceName;
            _bleRxBuffer = new RxBuffer();
            _bleTxBuffer = new RxBuffer();
        }

        ~KTBLEVSPService()
        {

        }

        /// <summary>
        /// The disposing flag is set first so the bridge loop stops retrying. The loop is then
        /// waited for and the link torn down, and the port handle is closed last because the loop
        /// reads and writes through it.
        /// </summary>
        public void CloseBLE()
        {
            try
            {
                _isBLEDisposing = true;

                StopBLEOnConnectThread();              
                DisconnectBLE();
       
                Native.KTClosePortHandle(_fileHandle);             
            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Returns the paired BLE devices that expose the service with NORDIC_UART_SERVICE_GUID.
        /// The list is empty if none match. It is null if enumeration fails or any single device
        /// throws, because the list is replaced with null and the scan stops, which discards
        /// matches already found.
        /// </summary>
        public static async Task<List<BluetoothLEDevice>> GetPairedBLEDevices()
        {
            List<BluetoothLEDevice> pairedBLEDevices=null;

            try
            {        
                pairedBLEDevices = new List<BluetoothLEDevice>();

                // The selector covers BLE devices the system knows about; pairing is checked per
                // device below.
                var devices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector());

                foreach (DeviceInformation device in devices)
                {
                    try
                    {
                        // Bind Windows Runtime object
                        BluetoothLEDevice bluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(device.Id);

                        // Only discover bluetooth device paired with Windows.
                        if (bluetoothLeDevice.DeviceInformation.Pairing.IsPaired)
                        {
                            // Discover IXTADOR BLEVSP Service
                            var gattServiceResult = await bluetoothLeDevice.GetGattServicesAsync();
                            // A device is added once, at its first matching service, and the scan
                            // of its remaining services stops.
                            foreach (var service in gattServiceResult.Services)
                            {

                                if (service.Uuid == NORDIC_UART_SERVICE_GUID)
                                {                                           
                                    pairedBLEDevices.Add(bluetoothLeDevice);

                                    break;
                                }
                            }
                        }
                        bluetoothLeDevice = null;
                    }
                    catch(Exception)
                    {
                        // Null rather than a partial list, so ConnectBLE's null check treats this
                        // like a failed enumeration and the pass reconnects later.
                        pairedBLEDevices = null;

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                    Logger.Error("GetPairedBLEDevices: " + ex.Message);
                
                pairedBLEDevices = null;
            }
            return pairedBLEDevices;
        }


        /// <summary>
        /// Only the first "COM" in an entry counts. For an entry ending in "com7", the tail from
        /// there is "COM7". Returns whether the bridge thread was started.
        /// </summary>
        public bool GetDeviceHandle()
        {
            bool started = false;
            try
            {
                // A null or empty port list leaves started false. The loop has no break, so every
                // entry whose tail matches is opened in turn.
                List<string> devicePortList=Native.GetKTPortList();
                if ((devicePortList != null) && (devicePortList.Count > 0))
                {
                    for (int i = 0; i < devicePortList.Count; i++)
                    {
                        if (devicePortList[i].ToUpper().Contains("COM"))
                        {
                            // The Contains check above means IndexOf finds "COM" here, so
                            // Substring never receives -1.
                            if (devicePortList[i].ToUpper().Substring(devicePortList[i].ToUpper().IndexOf("COM")) == _comPort)
                            {
                                _devicePath = devicePortList[i];

                                _fileHandle = Native.GetKTPortHandle(_devicePath);
                                // A null or invalid handle skips the write and the thread start,
                                // and false is returned.
                                if ((_fileHandle != null)&&(!_fileHandle.IsInvalid))
                                {
                                    byte[] writeData = new byte[64];

                                    Thread.Sleep(500);
                                    // The bridge thread starts only if this 64-byte zero-filled
                                    // write succeeds. Otherwise nothing starts and false is
                                    // returned.
                                    if (Native.KTWritePort(_fileHandle, writeData, writeData.Length))
                                    {
                                        Thread.Sleep(100);

                                        StartBLEOnConnectThread();
                                        started = true;
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception)
            { }

            return started;
        }

        private void StartBLEOnConnectThread()
        {
            try
            {
                // The loop resumes on pool threads after its first await; this thread waits for
                // it, so joining the thread waits for the loop.
                _bleOnConnectThread = new Thread(() => OnBLEConnect().Wait());              
                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until the loop ends.
                _bleOnConnectThread.Start();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Waits until the loop has seen the disposing flag and ended. Clearing the field lets a
        /// later StartBLEOnConnectThread create a fresh thread.
        /// </summary>
        private void StopBLEOnConnectThread()
        {
            try
            {
                // Join has no timeout, so this blocks until the loop notices _isBLEDisposing. A
                // pass already in progress can take several seconds, for example the 10 s
                // disconnected wait or a 3 s write budget.
                if (_bleOnConnectThread != null)
                {
                    _bleOnConnectThread.Join();
                    _bleOnConnectThread = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs until _isBLEDisposing is set. Each outer pass disconnects, reconnects, waits up to
        /// 10 s for the link, and then polls while connected. When the link drops it sleeps 2 s
        /// before the next attempt. An exception inside a pass is caught, so the next pass still
        /// starts.
        /// </summary>
        private async Task OnBLEConnect()
        {
            // Only a placeholder: KTReadPort replaces readData on every poll.
            byte[] readData = new byte[4096];
            // Starts at 4096 bytes and is kept across polls, growing as needed to hold everything
            // drained from _bleRxBuffer in one poll.
            byte[] writeData = new byte[4096];
            byte[] bData = null;

            int lengthToMove = 0;
            int movedLength = 0;
            int writeLength = 0;
            int remainLength = 0;
            int writeCheckTimeout = 0;
            long writeStatus = 0;

            try
            {
                while (_isBLEDisposing == false)
                {
                    try
                    {                      
                        // Starting each pass with DisconnectBLE releases the previous pass's
                        // device, service and handlers, so ConnectBLE always binds from scratch.
                        DisconnectBLE();

                        bool isConnected = await ConnectBLE(_deviceName);

                        //Update connection status.
                        if (_bleDevice != null)
                        {
                            // ConnectBLE can set _bleDevice even when it returns false, so the
                            // status is read here whenever a device was bound.
                            _bleConnectionStatus = _bleDevice.ConnectionStatus;
                        }

                        if (isConnected)
                        {
                            int delayTime = 0;

                            // Waits in 500 ms steps while the device reports Disconnected. After
                            // 20 steps (10000 ms) it gives up, the Connected checks below fail,
                            // and the pass ends with the 2 s pause.
                            while (_bleDevice != null && (_bleDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected))
                            {
                                _bleConnectionStatus = BluetoothConnectionStatus.Disconnected;
                                Thread.Sleep(500);

                                delayTime += 500;

                                if (delayTime >= 10000)
                                {
                                    break;
                                }
                            }
                        }

                        if ((_bleDevice != null) && (_bleDevice.ConnectionStatus == BluetoothConnectionStatus.Connected))
                        {
                            _bleConnectionStatus = BluetoothConnectionStatus.Connected;

                            // On a fresh connection KTInitBuffer is called and both queues are
                            // cleared, so bytes queued during an earlier link are not forwarded.
                            Native.KTInitBuffer(_fileHandle);

                            if(_bleRxBuffer!=null)
                            {
                                _bleRxBuffer.ClearBuffer();
                            }

                            if (_bleTxBuffer != null)
                            {
                                _bleTxBuffer.ClearBuffer();
                            }
                        }

                        // Each iteration is one poll: the port-bound transfer first, then the
                        // BLE-bound one. The loop ends when the device reports anything but
                        // Connected, when disposing, or when the write characteristic is missing.
                        while ((_bleDevice != null) && (_bleDevice.ConnectionStatus == BluetoothConnectionStatus.Connected))
                        {
                            if(_isBLEDisposing == true)
                            {
                                break;
                            }
                            
                            Thread.Sleep(10);

                            _bleConnectionStatus = BluetoothConnectionStatus.Connected;


                            #region BLE to Native

                            // The drain runs only when the status query succeeds and reports a
                            // positive value; otherwise notified bytes stay queued for a later
                            // poll.
                            writeStatus = -1;
                            if ((Native.KTGetWriteStatus(_fileHandle, out writeStatus)))
                            {
                                if(writeStatus > 0)
                                {
                                    writeLength = 0;
                                    while ((bData = _bleRxBuffer.GetBuffer()) != null)
                                    {
                                        // All queued chunks are joined into writeData. For
                                        // example, with 4096 bytes free and an incoming 5000-byte
                                        // chunk, the array grows to max(8192, 0 + 5000) = 8192.
                                        if (bData.Length > writeData.Length - writeLength)
                                        {
                                            Array.Resize(ref writeData, Math.Max(writeData.Length * 2, writeLength + bData.Length));
                                        }
                                        Buffer.BlockCopy(bData, 0, writeData, writeLength, bData.Length);
                                        writeLength += bData.Length;
                                    }

                                    if (writeLength > 0)
                                    {
                                        lengthToMove = 0;
                                        movedLength = 0;
                                        remainLength = writeLength;
                                        // A budget of 3000 spent 5 at a time per failed check, so
                                        // 600 failed checks in a row, each followed by a 5 ms
                                        // sleep (about 3 s), abandon the transfer.
                                        writeCheckTimeout = 3000;
                                        while (remainLength > 0)
                                        {
                                            writeStatus = -1;

                                            if (Native.KTGetWriteStatus(_fileHandle, out writeStatus))
                                            {
                                                // A chunk is sent when the reported status covers
                                                // it. Chunks are at most 4096 bytes, so 10000
                                                // bytes go out as 4096, 4096 and 1808.
                                                if (writeStatus >= Math.Min(remainLength, 4096))
                                                {
                                                    if (remainLength > 4096)
                                                    {
                                                        lengthToMove = 4096;
                                                    }
                                                    else
                                                    {
                                                        lengthToMove = remainLength;
                                                    }

                                                    bData = new byte[lengthToMove];
                                                    Buffer.BlockCopy(writeData, movedLength, bData, 0, lengthToMove);

                                                    // The budget is reset after every chunk written, so
                                                    // the 3000 applies to each chunk rather than to the
                                                    // whole transfer.
                                                    Native.KTWritePort(_fileHandle, bData, lengthToMove);

                                                    movedLength += lengthToMove;
                                                    remainLength -= lengthToMove;

                                                    writeCheckTimeout = 3000;
                                                }
                                                else //When there is no enough count to write on file handle 
                                                {
                                                    writeCheckTimeout -= 5;
                                                }
                                            }
                                            else //When there is no enough count to write on file handle 
                                            {
                                                writeCheckTimeout -= 5;
                                            }

                                            if (writeCheckTimeout <= 0)
                                            {
                                                // On timeout KTInitBuffer is called and the unsent
                                                // remainder is dropped. writeLength restarts at zero
                                                // on the next drain, so the remainder is not
                                                // retried.
                                                Native.KTInitBuffer(_fileHandle);                                       
                                                break;
                                            }

                                            Thread.Sleep(5);
                                        }
                                    }
                                }
                            }
                            #endregion

                            #region Native to BLE
                            // A missing write characteristic ends the inner loop, so the pass
                            // pauses and reconnects.
                            if (_txGattCharacteristic != null)
                            {
                                // readData is replaced by whatever the port returns. The read
                                // goes out in writes without response of at most the payload
                                // size, and the rest of it is dropped when one fails.
                                Native.KTReadPort(_fileHandle, out readData);
                                // For example, a 50-byte read with _maxPayloadSize 20 is sent as
                                // 20, 20 and 10 bytes.
                                for (int offset = 0; (readData != null) && (offset < readData.Length); offset += _maxPayloadSize)
                                {
                                    DataWriter dataWriter = new DataWriter();
                                    dataWriter.WriteBytes(readData.Skip(offset).Take(_maxPayloadSize).ToArray());
                                    IBuffer buffer = dataWriter.DetachBuffer();

                                    if (await _txGattCharacteristic.WriteValueAsync(buffer, GattWriteOption.WriteWithoutResponse) != GattCommunicationStatus.Success)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                break;
                            }
                            #endregion
                        }

                        // The 2 s pause spaces out reconnect attempts. It is skipped once
                        // disposing, so CloseBLE's Join returns sooner.
                        if (!_isBLEDisposing)
                        {
                            Thread.Sleep(2000);
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                writeData = null;
            }
            catch (Exception)
            { }
        }


        /// <summary>
        /// Returns true only when three things hold: a paired device named deviceName exposes the
        /// service, its receive characteristic accepted the notify subscription, and a writable
        /// transmit characteristic was found. Handlers subscribed here are removed by DisconnectBLE
        /// at the start of the next pass.
        /// </summary>
        private async Task<bool> ConnectBLE(string deviceName)
        {
            bool bisComplete = false;

            try
            {
                // Enumeration is repeated on every reconnect attempt, so a device paired after
                // startup can still be found.
                List<BluetoothLEDevice> pairedBLEDevices = await GetPairedBLEDevices();

                if ((pairedBLEDevices != null) && (pairedBLEDevices.Count >= 1))
                {
                    // find IXTADOR BLEVSPS default device
                    for (int i = 0; i < pairedBLEDevices.Count; i++)
                    {
                        // The first exact name match wins. If none matches, _bleDevice stays null,
                        // because DisconnectBLE cleared it, and false is returned.
                        if (pairedBLEDevices[i].Name == deviceName)
                        {
                            _bleDevice = pairedBLEDevices[i];
                            break;
                        }
                    }

                    if (_bleDevice != null)
                    {                        
                        GattDeviceServicesResult gattServicesResult = null;                    

                        _rxCharFound = false;
                        _txCharFound = false;

                        _maxPayloadSize = BLE_DEFAULT_PAYLOAD_SIZE;

                        // Subscribed before GetGattServicesAsync, so status changes during
                        // discovery also reach _bleConnectionStatus.
                        _bleDevice.ConnectionStatusChanged += LeDevice_ConnectionStatusChanged;
                        gattServicesResult = await _bleDevice.GetGattServicesAsync();

                        GattCharacteristicsResult characteristicsResult = null;
                        if (gattServicesResult != null)
                        {
                            foreach (GattDeviceService service in gattServicesResult.Services)
                            {
                                if (service.Uuid == NORDIC_UART_SERVICE_GUID)
                                {
                                    _nusService = service;

                                    // Hooked on the session before characteristic discovery; the
                                    // handler converts MaxPduSize into _maxPayloadSize.
                                    _nusService.Session.MaxPduSizeChanged += Session_MaxPduSizeChanged;
                                    characteristicsResult = await service.GetCharacteristicsAsync();
                                    foreach (GattCharacteristic characteristic in characteristicsResult.Characteristics)
                                    {
                                        if (characteristic.Uuid == NORDIC_UART_RX_CHARACTERISTIC_GUID)
                                        {
                                            if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                            {
                                                _rxGattCharacteristic = characteristic;
                                                // ValueChanged is hooked only after the descriptor
                                                // write succeeds. On failure _rxGattCharacteristic
                                                // is still set but _rxCharFound stays false, so the
                                                // connect attempt reports false.
                                                if (await _rxGattCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(CHARACTERISTIC_NOTIFICATION_TYPE) == GattCommunicationStatus.Success)
                                                {
                                                    _rxGattCharacteristic.ValueChanged += Nordic_Characteristic_ValueChanged;
                                                    _rxCharFound = true;
                                                }
                                            }
                                        }
                                        else if (characteristic.Uuid == NORDIC_UART_TX_CHARACTERISTIC_GUID)
                                        {
                                            if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) || characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                            {
                                                _txGattCharacteristic = characteristic;
                                                _txCharFound = true;
                                            }
                                        }
                                    }
                                    // Only the first service with the matching GUID is examined.
                                    break;
                                }
                            }
                        }

                        bisComplete = _rxCharFound && _txCharFound;                                               
                    }                      
                }
            }
            catch (Exception)
            {
            }

            return bisComplete;
        }

        /// <summary>
        /// Returns all link state to what ConnectBLE expects: status Disconnected, queues empty, no
        /// device, service or characteristics, and the default payload size. Handlers are
        /// unsubscribed before each object is dropped. Each release step checks for null first, so
        /// it also runs before any connection exists, as on the first pass of OnBLEConnect.
        /// </summary>
        private void DisconnectBLE()
        {
            #region When condition is not fit for connecting BLE, source the handle of BLE Task is will be closed.
            _bleConnectionStatus = BluetoothConnectionStatus.Disconnected;

            if (_fileHandle != null)
            {
                Native.KTInitBuffer(_fileHandle);
            }

            if (_bleRxBuffer != null)
            {
                _bleRxBuffer.ClearBuffer();
            }

            if (_bleTxBuffer != null)
            {
                _bleTxBuffer.ClearBuffer();
            }

            if (_bleDevice != null)
            {
                _bleDevice.ConnectionStatusChanged -= LeDevice_ConnectionStatusChanged;
                _bleDevice.Dispose();
                _bleDevice = null;
            }

            if (_nusService != null)
            {
                _nusService.Session.MaxPduSizeChanged -= Session_MaxPduSizeChanged;
                _nusService.Dispose();
                _nusService = null;
            }

            if (_txGattCharacteristic != null)
            {
                _txGattCharacteristic = null;
            }

            if (_rxGattCharacteristic != null)
            {
                _rxGattCharacteristic.ValueChanged -= Nordic_Characteristic_ValueChanged;
                _rxGattCharacteristic = null;
            }

            _rxCharFound = false;
            _txCharFound = false;
            _maxPayloadSize = BLE_DEFAULT_PAYLOAD_SIZE;
            #endregion
        }

        /// <summary>
        /// Only copies the device's current status; the bridge loop may overwrite it on its next
        /// poll.
        /// </summary>
        private void LeDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            try
            {
                if (sender != null)
                {
                    _bleConnectionStatus = sender.ConnectionStatus;
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For example, a MaxPduSize of 247 gives 244-byte writes in the port-to-BLE direction.
        /// </summary>
        private void Session_MaxPduSizeChanged(GattSession sender, object args)
        {
            if(sender != null)
            {
                // MaxPduSize is the ATT MTU; a write carries 3 bytes less.
                _maxPayloadSize = (ushort)(sender.MaxPduSize - 3);
            }
        }

        /// <summary>
        /// Copies each notification's bytes into a new array and queues it. The lock keeps
        /// overlapping notifications from calling AddBuffer at the same time.
        /// </summary>
        private void Nordic_Characteristic_ValueChanged(GattCharacteristic sender,GattValueChangedEventArgs args)
        {
            try
            {
                lock (_bleRxLock)
                {
                    IBuffer buf = args.CharacteristicValue;

                    DataReader reader = DataReader.FromBuffer(buf);
                    byte[] bData = new byte[buf.Length];
                    reader.ReadBytes(bData);

                    _bleRxBuffer.AddBuffer(bData);

                    // Detaching first keeps the reader's Dispose from closing the buffer that
                    // belongs to the event arguments.
                    reader.DetachBuffer();
                    reader.Dispose();

                    reader = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Must be static because the static GetPairedBLEDevices reads it; ConnectBLE compares
        /// against the same value.
        /// </summary>
        private static Guid NORDIC_UART_SERVICE_GUID = new Guid("{0x6E400001, 0xB5A3, 0xF393, {0xE0, 0xA9, 0xE5, 0x0E, 0x24, 0xDC, 0xCA, 0x9E}}");
    }
}
