using System;
using System.Runtime.InteropServices;

namespace VallaDex
{
    /// <summary>
    /// Simple API call for removing a device by its instance id
    /// </summary>
    public sealed class DeviceManagementRemove
    {
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(
            IntPtr ClassGuid, IntPtr hwndParent);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiOpenDeviceInfo(
            IntPtr DeviceInfoSet, string DeviceInstanceId, IntPtr hwndParent,
            int OpenFlags, ref DeviceManagementAdd.SP_DEVINFO_DATA DeviceInfoData);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(uint InstallFunction,
                                            IntPtr DeviceInfoSet, ref DeviceManagementAdd.SP_DEVINFO_DATA DeviceInfoData);

        // Device installation functions
        private const int DIF_REMOVE = 0x00000005;

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private DeviceManagementRemove()
        {
        }

        /// <summary>
        /// Main removal API
        /// </summary>
        /// <param name="deviceInstanceId">Device instance id, such as the DeviceID of a Win32_PnPEntity</param>
        /// <returns>0 if the device was removed, else the Win32 error code of the call that failed</returns>
        public static uint RemoveDevice(string deviceInstanceId)
        {
            uint resultCode = 0;

            // Empty device set of no class; the device is opened into it by its instance id.
            IntPtr handle = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
            if (handle == INVALID_HANDLE_VALUE)
            {
                return (uint)Marshal.GetLastWin32Error();
            }

            DeviceManagementAdd.SP_DEVINFO_DATA devInfo = new DeviceManagementAdd.SP_DEVINFO_DATA();
            devInfo.Size = (uint)Marshal.SizeOf(devInfo);

            // The error is read right after the failing call, before the cleanup call can
            // overwrite it.
            if (!SetupDiOpenDeviceInfo(handle, deviceInstanceId, IntPtr.Zero, 0, ref devInfo))
            {
                resultCode = (uint)Marshal.GetLastWin32Error();
            }
            else if (!SetupDiCallClassInstaller(DIF_REMOVE, handle, ref devInfo))
            {
                resultCode = (uint)Marshal.GetLastWin32Error();
            }

            SetupDiDestroyDeviceInfoList(handle);

            return resultCode;
        }
    }
}
