// Stand-in for the library of the virtual serial port (VSP) driver (the driver installed from
// TortaTroVsp.inf), which can't be had here. Ports are kept in memory: the program's side is
// Native, the serial application's side is VirtualPort.ApplicationWrite and ApplicationRead.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace VallaDex
{
    public class VirtualPort
    {
        internal const int BUFFER_SIZE = 65536;

        internal class Port
        {
            public string Name;
            public Queue<byte> ToApplication = new Queue<byte>();
            public Queue<byte> FromApplication = new Queue<byte>();
        }

        internal static readonly object PortLock = new object();
        internal static readonly List<Port> Ports = new List<Port>();

        /// <summary>
        /// Makes a port named name, or "COM" and the lowest free number when name is empty.
        /// </summary>
        public bool Create(string name)
        {
            lock (PortLock)
            {
                if (string.IsNullOrEmpty(name))
                {
                    int number = 1;
                    while (Find("COM" + number) != null)
                    {
                        number++;
                    }
                    name = "COM" + number;
                }
                if (Find(name) != null)
                {
                    return false;
                }
                Ports.Add(new Port() { Name = name });
                return true;
            }
        }

        public bool Remove(string name)
        {
            lock (PortLock)
            {
                return Ports.Remove(Find(name));
            }
        }

        public static string[] GetPorts()
        {
            lock (PortLock)
            {
                return Ports.Select(p => p.Name).ToArray();
            }
        }

        /// <summary>
        /// The serial application writes bytes to the port; the program's KTReadPort takes them.
        /// </summary>
        public static bool ApplicationWrite(string name, byte[] data)
        {
            lock (PortLock)
            {
                Port port = Find(name);
                if (port == null)
                {
                    return false;
                }
                foreach (byte b in data)
                {
                    port.FromApplication.Enqueue(b);
                }
                return true;
            }
        }

        /// <summary>
        /// The serial application reads, in order, the bytes that KTWritePort queued.
        /// </summary>
        public static byte[] ApplicationRead(string name)
        {
            lock (PortLock)
            {
                Port port = Find(name);
                return (port == null) ? new byte[0] : Take(port.ToApplication);
            }
        }

        internal static Port Find(string name)
        {
            return Ports.FirstOrDefault(p => p.Name == name);
        }

        internal static byte[] Take(Queue<byte> queue)
        {
            byte[] data = queue.ToArray();
            queue.Clear();
            return data;
        }
    }

    public static class Native
    {
        private const string DEVICE_PATH_PREFIX = @"\\.\TortaTroVsp\";

        private static int _lastHandle = 0;
        private static readonly Dictionary<IntPtr, VirtualPort.Port> _openHandles = new Dictionary<IntPtr, VirtualPort.Port>();

        /// <summary>
        /// One device path per port, ending in the lower-case port name, such as "...\com7".
        /// </summary>
        public static List<string> GetKTPortList()
        {
            lock (VirtualPort.PortLock)
            {
                return VirtualPort.Ports.Select(DevicePath).ToList();
            }
        }

        /// <summary>
        /// The handle is only a key into the open ports: it does not own an OS handle, so closing
        /// it releases nothing outside this class. It is invalid when no port has that path.
        /// </summary>
        public static SafeFileHandle GetKTPortHandle(string devicePath)
        {
            lock (VirtualPort.PortLock)
            {
                VirtualPort.Port port = VirtualPort.Ports.FirstOrDefault(p => DevicePath(p) == devicePath);
                if (port == null)
                {
                    return new SafeFileHandle(new IntPtr(-1), false);
                }
                IntPtr handle = new IntPtr(++_lastHandle);
                _openHandles[handle] = port;
                return new SafeFileHandle(handle, false);
            }
        }

        public static bool KTWritePort(SafeFileHandle handle, byte[] data, int length)
        {
            lock (VirtualPort.PortLock)
            {
                VirtualPort.Port port = OpenPort(handle);
                if (port == null || port.ToApplication.Count + length > VirtualPort.BUFFER_SIZE)
                {
                    return false;
                }
                for (int i = 0; i < length; i++)
                {
                    port.ToApplication.Enqueue(data[i]);
                }
                return true;
            }
        }

        /// <summary>
        /// Gives the room left in the buffer toward the serial application.
        /// </summary>
        public static bool KTGetWriteStatus(SafeFileHandle handle, out long writeStatus)
        {
            lock (VirtualPort.PortLock)
            {
                VirtualPort.Port port = OpenPort(handle);
                writeStatus = (port == null) ? 0 : VirtualPort.BUFFER_SIZE - port.ToApplication.Count;
                return port != null;
            }
        }

        /// <summary>
        /// Takes all that the serial application wrote since the last read.
        /// </summary>
        public static bool KTReadPort(SafeFileHandle handle, out byte[] data)
        {
            lock (VirtualPort.PortLock)
            {
                VirtualPort.Port port = OpenPort(handle);
                data = (port == null) ? new byte[0] : VirtualPort.Take(port.FromApplication);
                return port != null;
            }
        }

        public static bool KTInitBuffer(SafeFileHandle handle)
        {
            lock (VirtualPort.PortLock)
            {
                VirtualPort.Port port = OpenPort(handle);
                if (port == null)
                {
                    return false;
                }
                port.ToApplication.Clear();
                port.FromApplication.Clear();
                return true;
            }
        }

        public static bool KTClosePortHandle(SafeFileHandle handle)
        {
            lock (VirtualPort.PortLock)
            {
                return handle != null && _openHandles.Remove(handle.DangerousGetHandle());
            }
        }

        private static string DevicePath(VirtualPort.Port port)
        {
            return DEVICE_PATH_PREFIX + port.Name.ToLower();
        }

        /// <summary>
        /// The port behind an open handle, or null when the handle is closed or its port removed.
        /// </summary>
        private static VirtualPort.Port OpenPort(SafeFileHandle handle)
        {
            VirtualPort.Port port;
            if (handle == null || !_openHandles.TryGetValue(handle.DangerousGetHandle(), out port) || !VirtualPort.Ports.Contains(port))
            {
                return null;
            }
            return port;
        }
    }
}
