using System;
using System.Runtime.InteropServices;
using System.Text;

using System.Diagnostics.CodeAnalysis;

namespace VallaDex
{
    /// <summary>
    /// Simple API call for manage USB driver installation
    /// </summary>
    public sealed class DeviceManagementAdd
    {
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetINFClass(string infName, ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder ClassName, int ClassNameSize, int RequiredSize);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(
            ref Guid ClassGuid, IntPtr hwndParent);
        [DllImport("Setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCreateDeviceInfo(
            IntPtr DeviceInfoSet, string DeviceName, ref Guid ClassGuid,
            string DeviceDescription, IntPtr hwndParent,
            int CreationFlags, ref SP_DEVINFO_DATA DeviceInfoData);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData, uint Property, string PropertyBuffer, int PropertyBufferSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint InstallFunction,
                                            IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);
        [DllImport("newdev.dll", SetLastError = true)]
        private static extern bool UpdateDriverForPlugAndPlayDevices(
            IntPtr hwndParent, string HardwareId, string FullInfPath,
            int InstallFlags, bool bRebootRequired);

        //-- Globals
        private const int MAX_CLASS_NAME_LEN = 32;

        // Device registry property codes
        /// <summary>Hardware ID</summary>
        private const int SPDRP_HARDWAREID = (0x00000001);

        /// <summary>Flag to indicate Install should create a new Device Information Element</summary>
        private const int DICD_GENERATE_ID = 0x00000001;

        // Device installation functions
        private const int DIF_REGISTERDEVICE = 0x00000019;
        /// <summary>
        /// Used only to undo the registration when the driver update fails.
        /// </summary>
        private const int DIF_REMOVE = 0x00000005;

        private DeviceManagementAdd()
        {
        }

        /// <summary>
        /// Main installation API
        /// </summary>
        /// <param name="hwid">Hardware ID of driver (must match INF file)</param>
        /// <param name="inf">Full path to INF file</param>
        /// <param name="resultCode">Error code if installation fails</param>
        /// <returns>True if driver installed successfully</returns>
        public static bool InstallDriver(string inf, string hwid, out uint resultCode)
        {
            StringBuilder sbClassName = new StringBuilder(MAX_CLASS_NAME_LEN);
            Guid ClassGuid = Guid.Empty;
            resultCode = 0;

            // The class GUID and name come from the INF, and the name is used below as the device
            // name.
            if (SetupDiGetINFClass(inf, ref ClassGuid, sbClassName, MAX_CLASS_NAME_LEN, 0) == false)
                return false;

            // Empty device set bound to the INF's class; the new element is added to it.
            IntPtr handle = SetupDiCreateDeviceInfoList(ref ClassGuid, IntPtr.Zero);
            // SetupAPI checks Size against the native struct size: 32 bytes in a 64-bit process,
            // 28 in a 32-bit one.
            SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();

            //-- Create device information element

            devInfo.Size = (uint)Marshal.SizeOf(devInfo);

            // DICD_GENERATE_ID lets SetupAPI form a unique instance ID from the class name, so
            // running the install again adds another device instead of failing.
            if (!SetupDiCreateDeviceInfo(handle, sbClassName.ToString(), ref ClassGuid,
                null, IntPtr.Zero, DICD_GENERATE_ID, ref devInfo))
            {
                // The error is read right after the failing call, before the cleanup call can
                // overwrite it.
                resultCode = (uint)Marshal.GetLastWin32Error();
                SetupDiDestroyDeviceInfoList(handle);
                return false;
            }

            //-- Set hardware ID for device. It is a multi-string: the ID and two nulls (marshalling
            //-- adds the last one), sized in ANSI bytes.
            if (!SetupDiSetDeviceRegistryProperty(handle,
                ref devInfo, SPDRP_HARDWAREID, hwid + "\0", hwid.Length + 2))
            {
                resultCode = (uint)Marshal.GetLastWin32Error();
                SetupDiDestroyDeviceInfoList(handle);
                return false;
            }

            //-- Register device as 'root' member
            if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, handle, ref devInfo))
            {
                resultCode = (uint)Marshal.GetLastWin32Error();
                SetupDiDestroyDeviceInfoList(handle);
                return false;
            }

            //-- Update driver and exit
            try
            {
                bool rebootRequired = false;
                // Installs the INF's driver on every present device whose hardware ID matches
                // hwid, including the node just registered.
                if (!UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, hwid, inf, 0x0, rebootRequired))
                {
                    resultCode = (uint)Marshal.GetLastWin32Error();
                    // Removes the node registered above, so a failed driver install leaves no
                    // driverless device behind.
                    SetupDiCallClassInstaller(DIF_REMOVE, handle, ref devInfo);
                    SetupDiDestroyDeviceInfoList(handle);
                    return false;
                }
            }
            catch (AccessViolationException)
            {
                SetupDiDestroyDeviceInfoList(handle);
                return false;
            }

            SetupDiDestroyDeviceInfoList(handle);
            return true;
        }
        // Store device information

        /// <summary>Device information</summary>
        public struct SP_DEVINFO_DATA
        {
            /// <summary>Size of buffer</summary>
            public UInt32 Size;
            /// <summary>GUID</summary>
            public Guid ClassGuid;
            /// <summary>Device instance handle (aka DEVINST)</summary>
            public UInt32 DevInst;
            /// <summary>Reserved (internal)</summary>
            public IntPtr Reserved;
        }
    }
}
