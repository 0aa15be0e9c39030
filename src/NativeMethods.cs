using System;
using System.Runtime.InteropServices;

/// <summary>
/// Windows API declarations (kernel32, advapi32, powrprof) and the two native buffers shared by
/// the driver requests. Further areas add their calls in NativeMethods.&lt;Area&gt;.cs.
/// </summary>
public static partial class NativeMethods
{
	/// <summary>
	/// The processor argument of a driver register request that means "any processor".
	/// </summary>
	public const int DefaultProcessor = -1;

	/// <summary>
	/// Large enough for the largest request: an SMBIOS chunk of 2000 bytes after its 12-byte
	/// reply header.
	/// </summary>
	private const int BufferSize = 4096;

	public static IntPtr InputBuffer = IntPtr.Zero;

	public static IntPtr OutputBuffer = IntPtr.Zero;

	public static IntPtr wl
	{
		get { return InputBuffer; }
	}

	public static IntPtr wm
	{
		get { return OutputBuffer; }
	}

	/// <summary>
	/// Allocates the shared request buffers; called first at start.
	/// </summary>
	public static void Attach()
	{
		if (InputBuffer == IntPtr.Zero)
		{
			InputBuffer = Marshal.AllocHGlobal(BufferSize);
		}

		if (OutputBuffer == IntPtr.Zero)
		{
			OutputBuffer = Marshal.AllocHGlobal(BufferSize);
		}
	}

	/// <summary>
	/// Frees the shared request buffers; called last at the end.
	/// </summary>
	public static void Detach()
	{
		if (InputBuffer != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(InputBuffer);
			InputBuffer = IntPtr.Zero;
		}

		if (OutputBuffer != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(OutputBuffer);
			OutputBuffer = IntPtr.Zero;
		}
	}

	public partial class Kernel32
	{
		protected Kernel32()
		{
		}

		/// <summary>MEMORYSTATUSEX</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MemoryStatusEx
		{
			public uint Length;
			public uint MemoryLoad;
			public ulong TotalPhys;
			public ulong AvailPhys;
			public ulong TotalPageFile;
			public ulong AvailPageFile;
			public ulong TotalVirtual;
			public ulong AvailVirtual;
			public ulong AvailExtendedVirtual;
		}

		public static bool IsValidHandle(IntPtr handle)
		{
			return handle != IntPtr.Zero && handle != new IntPtr(-1);
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
			IntPtr lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
			uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool FreeLibrary(IntPtr hModule);

		[DllImport("kernel32.dll", EntryPoint = "FindResourceW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr FindResource(IntPtr hModule, string lpName, string lpType);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);
	}

	/// <summary>
	/// The same kernel32 declarations under their short name.
	/// </summary>
	public class څ : Kernel32
	{
	}

	/// <summary>
	/// The advapi32 service control manager.
	/// </summary>
	public static class ServiceApi
	{
		/// <summary>SERVICE_STATUS</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ServiceStatus
		{
			public uint ServiceType;
			public uint CurrentState;
			public uint ControlsAccepted;
			public uint Win32ExitCode;
			public uint ServiceSpecificExitCode;
			public uint CheckPoint;
			public uint WaitHint;
		}

		[DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess,
			uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup,
			string lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool ChangeServiceConfig(IntPtr hService, uint dwServiceType, uint dwStartType, uint dwErrorControl,
			string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName,
			string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool ControlService(IntPtr hService, uint dwControl, ref ServiceStatus lpServiceStatus);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool DeleteService(IntPtr hService);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CloseServiceHandle(IntPtr hSCObject);
	}

	/// <summary>
	/// The Windows XP processor power policy calls of powrprof.
	/// </summary>
	public static class ad
	{
		/// <summary>PROCESSOR_POWER_POLICY_INFO</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct PolicyInfo
		{
			public uint TimeCheck;
			public uint DemoteLimit;
			public uint PromoteLimit;
			public byte DemotePercent;
			public byte PromotePercent;
			public byte Spare0;
			public byte Spare1;
			public uint AllowFlags;
		}

		/// <summary>PROCESSOR_POWER_POLICY; xb is DynamicThrottle.</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ProcessorPolicy
		{
			public uint Revision;
			public byte xb;
			public byte Spare0;
			public byte Spare1;
			public byte Spare2;
			public uint Flags;
			public uint PolicyCount;
			public PolicyInfo Policy0;
			public PolicyInfo Policy1;
			public PolicyInfo Policy2;
		}

		/// <summary>MACHINE_PROCESSOR_POWER_POLICY: wy on AC, wz on battery.</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ae
		{
			public uint Revision;
			public ProcessorPolicy wy;
			public ProcessorPolicy wz;
		}

		[DllImport("powrprof.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool CanUserWritePwrScheme();

		[DllImport("powrprof.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool GetActivePwrScheme(ref uint puiID);

		[DllImport("powrprof.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool ReadProcessorPwrScheme(uint uiID, ref ae pMachineProcessorPowerPolicy);

		[DllImport("powrprof.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool WriteProcessorPwrScheme(uint uiID, ref ae pMachineProcessorPowerPolicy);

		[DllImport("powrprof.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool SetActivePwrScheme(uint uiID, IntPtr lpGlobalPowerPolicy, IntPtr lpPowerPolicy);
	}

	/// <summary>
	/// The Windows Vista and later power setting calls of powrprof; each returns a Win32 error.
	/// </summary>
	public static partial class PowerApi
	{
		[DllImport("powrprof.dll")]
		public static extern uint PowerReadACValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid,
			byte[] PowerSettingGuid, ref int AcValueIndex);

		[DllImport("powrprof.dll")]
		public static extern uint PowerReadDCValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid,
			byte[] PowerSettingGuid, ref int DcValueIndex);

		[DllImport("powrprof.dll")]
		public static extern uint PowerReadACDefaultIndex(IntPtr RootPowerKey, byte[] SchemePersonalityGuid, byte[] SubGroupOfPowerSettingsGuid,
			byte[] PowerSettingGuid, ref int AcDefaultIndex);

		[DllImport("powrprof.dll")]
		public static extern uint PowerReadDCDefaultIndex(IntPtr RootPowerKey, byte[] SchemePersonalityGuid, byte[] SubGroupOfPowerSettingsGuid,
			byte[] PowerSettingGuid, ref int DcDefaultIndex);
	}

	/// <summary>
	/// SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION (ntdll NtQuerySystemInformation, class 8).
	/// </summary>
	public static partial class ProcessorPerformance
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct Information
		{
			public long IdleTime;
			public long KernelTime;
			public long UserTime;
			public long DpcTime;
			public long InterruptTime;
			public uint InterruptCount;
		}
	}
}
