using System;
using System.Runtime.InteropServices;

namespace DORDEREX
{
    /// <summary>
    /// The open kernel-driver device and the codes of its requests. Every request buffer
    /// starts with a 32-bit command or function code.
    /// </summary>
    public static class DeviceHandle
    {
        public static IntPtr Handle
        {
            get
            {
                return DriverDeviceState.Handle;
            }
        }

        public static IntPtr amq
        {
            get
            {
                return DriverDeviceState.Handle;
            }
        }

        /// <summary>
        /// DeviceIoControl codes of the driver device (device type 0x9C40, buffered).
        /// </summary>
        public static class ControlCodes
        {
            /// <summary>Queries: DriverConstants.Command.</summary>
            public const uint Query = 0x9C402000u;

            /// <summary>Requests: DriverConstants.Function, and the ACPI requests.</summary>
            public const uint Request = 0x9C402004u;

            /// <summary>The device control request of Hardware.DeviceControl.</summary>
            public const uint aoj = 0x9C402008u;

            /// <summary>The SMBIOS table requests.</summary>
            public const uint aol = 0x9C40200Cu;
        }

        public static class DriverConstants
        {
            public enum Command : uint
            {
                ReadCpuInfo = 1,
                ReadCpuid = 2,
                GetVersion = 3
            }

            public enum Function : uint
            {
                MeasureTimer = 1,
                ReadCounters = 2,
                ReadMsr = 3,
                ReadMsrOnCpu = 4
            }
        }

        /// <summary>The high 32 bits.</summary>
        public static uint amw(ulong value)
        {
            return (uint)(value >> 32);
        }

        /// <summary>The low 32 bits.</summary>
        public static uint amx(ulong value)
        {
            return (uint)value;
        }

        public static ulong ams(uint low, uint high)
        {
            return ((ulong)high << 32) | low;
        }
    }

    /// <summary>
    /// The state of the driver device: its handle, as the latest open left it, and its version.
    /// </summary>
    public static class DriverDeviceState
    {
        /// <summary>
        /// The driver version this program works with.
        /// </summary>
        private const uint RequiredVersion = 0x00010000u;

        public static IntPtr Handle { get; set; } = IntPtr.Zero;

        /// <summary>
        /// Asks the driver for its version; false when the request fails or the version differs.
        /// </summary>
        public static bool CheckVersion()
        {
            uint returned = 0u;
            Marshal.WriteInt32(NativeMethods.InputBuffer, 0, (int)DeviceHandle.DriverConstants.Command.GetVersion);
            bool ok = NativeMethods.Kernel32.DeviceIoControl(Handle, DeviceHandle.ControlCodes.Query, NativeMethods.InputBuffer, 4u, NativeMethods.OutputBuffer, 4u, ref returned, IntPtr.Zero);
            return ok && returned == 4u && (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 0) == RequiredVersion;
        }

        public static class Io
        {
            /// <summary>
            /// Reads a model-specific register on one processor (NativeMethods.DefaultProcessor
            /// for any) into its low and high halves.
            /// </summary>
            public static bool TryRead(uint msr, ref uint low, ref uint high, int processor)
            {
                uint returned = 0u;
                Marshal.WriteInt32(NativeMethods.InputBuffer, 0, (int)DeviceHandle.DriverConstants.Function.ReadMsrOnCpu);
                Marshal.WriteInt32(NativeMethods.InputBuffer, 4, (int)msr);
                Marshal.WriteInt32(NativeMethods.InputBuffer, 8, processor);
                bool ok = NativeMethods.Kernel32.DeviceIoControl(DeviceHandle.Handle, DeviceHandle.ControlCodes.Request, NativeMethods.InputBuffer, 12u, NativeMethods.OutputBuffer, 8u, ref returned, IntPtr.Zero);
                if (ok == false || returned != 8u)
                {
                    return false;
                }
                low = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 0);
                high = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 4);
                return true;
            }
        }
    }
}
