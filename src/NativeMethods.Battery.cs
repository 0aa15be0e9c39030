using System;
using System.Runtime.InteropServices;

public static partial class NativeMethods
{
	/// <summary>
	/// The power source and battery: GetSystemPowerStatus (kernel32) and
	/// CallNtPowerInformation(SystemBatteryState) (powrprof).
	/// </summary>
	public static class Battery
	{
		/// <summary>SYSTEM_POWER_STATUS</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SystemPowerStatus
		{
			public byte ACLineStatus;
			public byte BatteryFlag;
			public byte BatteryLifePercent;
			public byte SystemStatusFlag;
			public int BatteryLifeTime;
			public int BatteryFullLifeTime;
		}

		/// <summary>SYSTEM_BATTERY_STATE</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SystemBatteryState
		{
			[MarshalAs(UnmanagedType.U1)] public bool AcOnLine;
			[MarshalAs(UnmanagedType.U1)] public bool BatteryPresent;
			[MarshalAs(UnmanagedType.U1)] public bool Charging;
			[MarshalAs(UnmanagedType.U1)] public bool Discharging;
			public byte Spare1;
			public byte Spare2;
			public byte Spare3;
			public byte Tag;
			public uint MaxCapacity;
			public uint RemainingCapacity;
			public int Rate;
			public uint EstimatedTime;
			public uint DefaultAlert1;
			public uint DefaultAlert2;
		}

		/// <summary>POWER_INFORMATION_LEVEL.SystemBatteryState</summary>
		public const int SystemBatteryStateLevel = 5;

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

		/// <summary>Returns an NTSTATUS, 0 on success.</summary>
		[DllImport("powrprof.dll")]
		public static extern uint CallNtPowerInformation(int informationLevel, IntPtr inputBuffer, uint inputBufferLength, out SystemBatteryState outputBuffer, uint outputBufferLength);
	}
}
