/*
 * Tests the Bluetooth-to-serial bridge end to end: simulated scanners with a notify and a write
 * characteristic stand on one side, and in-memory virtual ports played through
 * VirtualPort.ApplicationWrite and ApplicationRead stand on the other. Helpers build a scanner,
 * create a port with the next free COM name, start a bridge on it and poll until both link ends
 * report Connected. All scanners, ports and bridges a test makes are recorded, and Dispose tears
 * them down, because the simulated range list and port list are static and would otherwise leak
 * into later tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Xunit;

// The stand-ins keep the scanners in range and the ports in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaDex.Tests
{
    /// <summary>
    /// The stand-ins play the scanner (its notify and write characteristics) and the serial
    /// application (VirtualPort.ApplicationWrite and ApplicationRead) around the bridge.
    /// </summary>
    public class KTBLEVSPServiceTests : IDisposable
    {
        /// <summary>
        /// The service UUID a listed scanner must offer, and the characteristic UUIDs used for
        /// writing to it and for its notifications.
        /// </summary>
        private static readonly Guid UART_SERVICE = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
        private static readonly Guid UART_WRITE = new Guid("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");
        private static readonly Guid UART_NOTIFY = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");

        /// <summary>
        /// Every object a test creates is recorded here so that Dispose can undo it.
        /// </summary>
        private readonly List<BluetoothLEDevice> _scanners = new List<BluetoothLEDevice>();
        private readonly List<string> _ports = new List<string>();
        private readonly List<KTBLEVSPService> _bridges = new List<KTBLEVSPService>();

        /// <summary>
        /// Each AddScanner call overwrites these, so they always belong to the most recently added
        /// scanner.
        /// </summary>
        private GattCharacteristic _notify;
        private GattCharacteristic _write;

        public void Dispose()
        {
            // A scanner left in range would show up in a later test's listing, and a port left
            // behind would shift the lowest free COM number that StartBridge relies on.
            _bridges.ForEach(b => b.CloseBLE());
            _scanners.ForEach(s => s.TakeOutOfRange());
            _ports.ForEach(p => new VirtualPort().Remove(p));
        }

        /// <summary>
        /// Puts a scanner in range; its characteristics are kept in _notify and _write.
        /// </summary>
        private BluetoothLEDevice AddScanner(string name, bool paired, Guid serviceUuid)
        {
            // Notify lets the bridge's descriptor write subscribe; WriteWithoutResponse caps each
            // write at MaxPduSize 23 minus 3, which is 20 bytes.
            _notify = new GattCharacteristic(UART_NOTIFY, GattCharacteristicProperties.Notify);
            _write = new GattCharacteristic(UART_WRITE, GattCharacteristicProperties.WriteWithoutResponse);
            // The paired flag and the service UUID are the two filters that the listing test
            // varies.
            BluetoothLEDevice scanner = new BluetoothLEDevice(name, paired, new GattDeviceService(serviceUuid, _notify, _write));
            scanner.PutInRange();
            _scanners.Add(scanner);
            return scanner;
        }

        /// <summary>
        /// Makes a port as MainWindow.CreateComPort does and starts a bridge on it.
        /// </summary>
        private KTBLEVSPService StartBridge(string deviceName, out string port)
        {
            // Create with an empty name takes the lowest free COMn; with COM1 and COM2 present it
            // makes COM3, and Single asserts that exactly one port is new.
            string[] before = VirtualPort.GetPorts();
            new VirtualPort().Create(string.Empty);
            port = VirtualPort.GetPorts().Except(before).Single();
            _ports.Add(port);

            KTBLEVSPService bridge = new KTBLEVSPService(port, deviceName);
            _bridges.Add(bridge);
            // The port exists by this point, so getting its handle must succeed; compare the
            // COM999 test.
            Assert.True(bridge.GetDeviceHandle());
            return bridge;
        }

        private KTBLEVSPService StartConnectedBridge(out BluetoothLEDevice scanner, out string port)
        {
            scanner = AddScanner("KDC Scanner 1", true, UART_SERVICE);
            KTBLEVSPService bridge = StartBridge("KDC Scanner 1", out port);
            WaitConnected(bridge, scanner);
            return bridge;
        }

        /// <summary>
        /// Polls every 20 ms and returns false on time-out instead of throwing, so a caller can
        /// also assert that something never happens.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMilliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The bridge may still report the link it lost, so the scanner's side is asked too.
        /// </summary>
        private static void WaitConnected(KTBLEVSPService bridge, BluetoothLEDevice scanner)
        {
            Assert.True(WaitFor(() => bridge.BLEConnectionStatus == BluetoothConnectionStatus.Connected
                && scanner.ConnectionStatus == BluetoothConnectionStatus.Connected));
            // The bridge empties its buffers right after it connects.
            Thread.Sleep(200);
        }

        /// <summary>
        /// Gathers what take returns until count bytes have come, or the time-out.
        /// </summary>
        private static string Collect(Func<byte[]> take, int count)
        {
            List<byte> received = new List<byte>();
            // ApplicationRead and TakeWritten clear what they return, so each poll adds only new
            // bytes; the result is ignored, so a time-out shows up as a short string in the
            // caller's Assert.Equal.
            WaitFor(() => { received.AddRange(take()); return received.Count >= count; });
            return Encoding.ASCII.GetString(received.ToArray());
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void BridgeCarriesBytesBothWaysUntilClosed()
        {
            BluetoothLEDevice scanner;
            string port;
            KTBLEVSPService bridge = StartConnectedBridge(out scanner, out port);

            _notify.Notify(Bytes("0123"));
            _notify.Notify(Bytes("4567\r"));
            // Two notifications form one 9-byte stream; a single read may get only part of it,
            // which Collect joins back together.
            Assert.Equal("01234567\r", Collect(() => VirtualPort.ApplicationRead(port), 9));

            VirtualPort.ApplicationWrite(port, Bytes("ACK"));
            Assert.Equal("ACK", Collect(_write.TakeWritten, 3));

            // Longer than the 20-byte payload of a write without response.
            string line = "CONFIG:BEEP=ON;VOLUME=HIGH;TRIGGER=AUTO;SUFFIX=CR\r";
            // The line is 50 bytes, and a write without response takes at most 20, so arriving
            // whole means at least three writes, such as 20, 20 and 10.
            VirtualPort.ApplicationWrite(port, Bytes(line));
            Assert.Equal(line, Collect(_write.TakeWritten, line.Length));

            bridge.CloseBLE();
            _notify.Notify(Bytes("late"));
            VirtualPort.ApplicationWrite(port, Bytes("late"));
            // Gives a bridge that is still running time to move the late bytes, so the empty
            // results below mean something.
            Thread.Sleep(300);
            Assert.Empty(VirtualPort.ApplicationRead(port));
            Assert.Empty(_write.TakeWritten());
            Assert.Equal(BluetoothConnectionStatus.Disconnected, bridge.BLEConnectionStatus);
        }

        [Fact]
        public async Task ListingKeepsOnlyPairedScannersWithTheUartService()
        {
            // Each scanner fails at most one filter: the second is unpaired and the third lacks
            // the service, so only the first should be listed.
            AddScanner("Paired scanner", true, UART_SERVICE);
            AddScanner("Unpaired scanner", false, UART_SERVICE);
            AddScanner("Paired headset", true, Guid.NewGuid());

            List<BluetoothLEDevice> devices = await KTBLEVSPService.GetPairedBLEDevices();

            Assert.Equal(new[] { "Paired scanner" }, devices.Select(d => d.Name));
        }

        [Fact]
        public void BridgeConnectsOnlyToTheExactScannerName()
        {
            AddScanner("KDC Scanner 1", true, UART_SERVICE);
            string port;
            KTBLEVSPService bridge = StartBridge("KDC Scanner", out port);

            // The bridge's name is a prefix of the scanner's, so a prefix match would connect;
            // here the 1.5 s wait is expected to time out.
            Assert.False(WaitFor(() => bridge.BLEConnectionStatus == BluetoothConnectionStatus.Connected, 1500));
        }

        [Fact]
        public void GetDeviceHandleFailsWhenNoPortHasTheName()
        {
            // No port named COM999 was created, so no device path matches it.
            Assert.False(new KTBLEVSPService("COM999", "KDC Scanner 1").GetDeviceHandle());
        }

        [Fact]
        public void BridgeReconnectsWhenTheScannerComesBackInRange()
        {
            BluetoothLEDevice scanner;
            string port;
            KTBLEVSPService bridge = StartConnectedBridge(out scanner, out port);

            // This raises ConnectionStatusChanged with Disconnected; the test then only puts the
            // scanner back, so the bridge has to reconnect by itself.
            scanner.TakeOutOfRange();
            Assert.True(WaitFor(() => bridge.BLEConnectionStatus == BluetoothConnectionStatus.Disconnected));
            scanner.PutInRange();
            WaitConnected(bridge, scanner);

            // Data reaching the port after the reconnect shows that the notification path works
            // again.
            _notify.Notify(Bytes("again"));
            Assert.Equal("again", Collect(() => VirtualPort.ApplicationRead(port), 5));
        }

        [Fact]
        public void NotificationsOverFourKilobytesArriveWholeAndInOrder()
        {
            BluetoothLEDevice scanner;
            string port;
            KTBLEVSPService bridge = StartConnectedBridge(out scanner, out port);

            // The last notification alone is larger than the port's 64 KiB buffer.
            string data = string.Concat(Enumerable.Range(0, 15000).Select(i => (i % 100000).ToString("D5")));
            _notify.Notify(Bytes(data.Substring(0, 5000)));
            _notify.Notify(Bytes(data.Substring(5000, 20)));
            _notify.Notify(Bytes(data.Substring(5020)));

            Assert.Equal(data, Collect(() => VirtualPort.ApplicationRead(port), data.Length));
        }
    }
}
