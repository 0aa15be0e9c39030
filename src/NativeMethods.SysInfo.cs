using System;
using System.Runtime.InteropServices;

public static partial class NativeMethods
{
	public partial class Kernel32
	{
		/// <summary>Memory status (SystemInfo2.ReadMemoryStatus); Length must be set first.</summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);
	}
}
