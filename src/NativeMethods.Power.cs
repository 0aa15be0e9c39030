using System;
using System.Runtime.InteropServices;
using System.Text;

public static partial class NativeMethods
{
	/// <summary>
	/// The power scheme calls of powrprof beyond the value reads: the active scheme, value
	/// writes, scheme names; each returns a Win32 error. Also the two helpers they need:
	/// LocalFree for the GUID PowerGetActiveScheme allocates, SHLoadIndirectString for the
	/// "@file,-id" strings of the scheme registry keys.
	/// </summary>
	public static partial class PowerApi
	{
		[DllImport("powrprof.dll")]
		public static extern uint PowerGetActiveScheme(IntPtr UserRootPowerKey, out IntPtr ActivePolicyGuid);

		[DllImport("powrprof.dll")]
		public static extern uint PowerSetActiveScheme(IntPtr UserRootPowerKey, byte[] SchemeGuid);

		[DllImport("powrprof.dll")]
		public static extern uint PowerWriteACValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid,
			byte[] PowerSettingGuid, uint AcValueIndex);

		[DllImport("powrprof.dll")]
		public static extern uint PowerWriteDCValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid,
			byte[] PowerSettingGuid, uint DcValueIndex);

		[DllImport("powrprof.dll")]
		public static extern uint PowerReadFriendlyName(IntPtr RootPowerKey, byte[] SchemeGuid, IntPtr SubGroupOfPowerSettingsGuid,
			IntPtr PowerSettingGuid, byte[] Buffer, ref uint BufferSize);

		[DllImport("powrprof.dll")]
		public static extern uint PowerReadDescription(IntPtr RootPowerKey, byte[] SchemeGuid, IntPtr SubGroupOfPowerSettingsGuid,
			IntPtr PowerSettingGuid, byte[] Buffer, ref uint BufferSize);

		[DllImport("kernel32.dll")]
		public static extern IntPtr LocalFree(IntPtr hMem);

		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		public static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, uint cchOutBuf, IntPtr ppvReserved);
	}
}
