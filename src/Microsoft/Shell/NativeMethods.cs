/*
 * Wraps the shell32 command-line splitter for managed callers, and declares an empty
 * window-message enum plus a callback delegate that uses it. CommandLineToArgvW calls the native
 * export, copies each returned wide string into a managed array, and frees the native block with
 * LocalFree whether or not the copy succeeds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Shell
{
    /// <summary>
    /// Window message ids taken by MessageHandler. No message is named here yet.
    /// </summary>
    internal enum WM
    {
    }

    /// <summary>
    /// Skips the runtime's security stack walk on each call into these native entry points.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "This is the correct class name.")]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint="CommandLineToArgvW")]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint="LocalFree")]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // The native result is an array of pointers, so entry i sits at i times the
                    // pointer size; in a 64-bit process the third argument is read at offset 16.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                _LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
