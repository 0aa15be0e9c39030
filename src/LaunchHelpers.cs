using System;
using ShutdownOptions = DORDEREX.OperatingSystemInfo.ShutdownCommand.ShutdownOptions;

namespace DORDEREX.Launcher
{
	/// <summary>
	/// Module 0x12: the operating system facts (OperatingSystemInfo) and the ShutDown command.
	/// </summary>
	public static class LaunchHelpers
	{
		public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
		{
			switch (command)
			{
				case Bridges.MenuCommand.GetOsVersion:
					value = OperatingSystemInfo.CurrentVersion;
					return true;
				case Bridges.MenuCommand.GetOsServicePack:
					value = OperatingSystemInfo.ServicePack;
					return true;
				case Bridges.MenuCommand.GetOsName:
					value = OperatingSystemInfo.Name;
					return true;
				case Bridges.MenuCommand.GetOsArchitecture:
					value = OperatingSystemInfo.Architecture;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// ShutDownWithComment takes { options, comment }, ShutDown the argument string; false when
		/// the command cannot be started.
		/// </summary>
		public static bool HandleValue(Bridges.StateCommand command, object value)
		{
			try
			{
				switch (command)
				{
					case Bridges.StateCommand.ShutDownWithComment:
						object[] values = (object[])value;
						OperatingSystemInfo.ShutdownCommand.ExecuteWithComment((ShutdownOptions)Convert.ToUInt32(values[0]), (string)values[1]);
						return true;
					case Bridges.StateCommand.ShutDown:
						OperatingSystemInfo.ShutdownCommand.Execute((string)value);
						return true;
					default:
						return false;
				}
			}
			catch (System.ComponentModel.Win32Exception)
			{
				return false;
			}
		}
	}
}
