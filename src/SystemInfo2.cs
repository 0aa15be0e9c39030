using System;
using System.Runtime.InteropServices;
using MemoryStatusEx = NativeMethods.Kernel32.MemoryStatusEx;

namespace DORDEREX
{
	/// <summary>
	/// The memory status (GlobalMemoryStatusEx) for the memory sensors and for module 0x11.
	/// </summary>
	public static class SystemInfo2
	{
		/// <summary>
		/// A failed call leaves the figures at 0.
		/// </summary>
		public static MemoryStatusEx ReadMemoryStatus()
		{
			MemoryStatusEx status = new MemoryStatusEx();
			status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
			NativeMethods.Kernel32.GlobalMemoryStatusEx(ref status);
			return status;
		}

		/// <summary>
		/// Bytes to whole megabytes (1 MB = 1048576 bytes), rounded to the nearest.
		/// </summary>
		public static ulong RoundToMegabytes(ulong bytes)
		{
			return (bytes + 524288UL) / 1048576UL;
		}

		public static class MemoryInfoProvider
		{
			/// <summary>
			/// GetMemoryStatus gives the current MemoryStatusEx; any other command returns false.
			/// </summary>
			public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
			{
				switch (command)
				{
					case Bridges.MenuCommand.GetMemoryStatus:
						value = ReadMemoryStatus();
						return true;
					default:
						return false;
				}
			}
		}
	}
}
