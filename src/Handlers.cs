namespace DORDEREX
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	namespace AppCore
	{
		/// <summary>
		/// Module 0x01: ending and restarting the program.
		/// </summary>
		public static class CommandHandlers
		{
			/// <summary>
			/// Ends the session and the host process; it does not return.
			/// </summary>
			public static void ExitApplication()
			{
				try
				{
					Lifecycle.SessionEvents.Terminate();
				}
				finally
				{
					Host.CurrentProcess.Kill();
				}
			}

			public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
			{
				return false;
			}

			public static bool HandleValue(Bridges.StateCommand command, object value)
			{
				if (command != Bridges.StateCommand.Restart)
					return false;
				RestartLauncher.Restart((string)value);
				return true;
			}

			public static bool HandleSignal(Bridges.PlayerCommand command, object context)
			{
				if (command != Bridges.PlayerCommand.ExitApplication)
					return false;
				ExitApplication();
				return true;
			}
		}

		/// <summary>
		/// Module 0x0A: the host reads and writes single settings. A setting's type is the type
		/// of its default (read) or value (write): bool, int or double.
		/// </summary>
		public static class SettingsBridge
		{
			public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
			{
				if (command != Bridges.MenuCommand.ReadSetting)
					return false;
				object[] args = (object[])value;
				string section = (string)args[0], key = (string)args[2];
				string[] path = (string[])args[1];
				if (args[3] is bool)
					value = Application.SettingsStore.ReadBool(section, path, key, (bool)args[3], Application.SettingsStore.ReadMode.Direct);
				else if (args[3] is int)
					value = Application.SettingsStore.ReadInt(section, path, key, (int)args[3], int.MinValue, int.MaxValue, Application.SettingsStore.ReadMode.Direct);
				else
					value = Application.SettingsStore.ReadDouble(section, path, key, Convert.ToDouble(args[3]), double.MinValue, double.MaxValue, Application.SettingsStore.ReadMode.Direct);
				return true;
			}

			public static bool HandleValue(Bridges.StateCommand command, object value)
			{
				if (command != Bridges.StateCommand.WriteSetting)
					return false;
				object[] args = (object[])value;
				string section = (string)args[0], key = (string)args[2];
				string[] path = (string[])args[1];
				if (args[3] is bool)
					Application.SettingsStore.WriteBool(section, path, key, (bool)args[3], Application.SettingsStore.WriteMode.Direct);
				else if (args[3] is int)
					Application.SettingsStore.WriteInt(section, path, key, (int)args[3], Application.SettingsStore.WriteMode.Direct);
				else
					Application.SettingsStore.WriteDouble(section, path, key, Convert.ToDouble(args[3]), Application.SettingsStore.WriteMode.Direct);
				return true;
			}
		}

		/// <summary>
		/// Starts the program again with other arguments, and ends this one.
		/// </summary>
		public static class RestartLauncher
		{
			public static void Restart(string arguments)
			{
				Process.Start(Environment.GetCommandLineArgs()[0], arguments);
				CommandHandlers.ExitApplication();
			}

			public static void Restart(List<string> arguments)
			{
				Restart(string.Join(" ", arguments));
			}

			/// <summary>
			/// A start that never reached CompleteStartupCheck leaves its mark in the settings,
			/// so the next start knows the last one failed.
			/// </summary>
			public static class StartupChecker
			{
				public static bool LastStartFailed { get; private set; }

				public static void RunStartupCheck()
				{
					LastStartFailed = Application.SettingsStore.ReadBool("Startup", null, "Pending", false, Application.SettingsStore.ReadMode.Direct);
					Application.SettingsStore.WriteBool("Startup", null, "Pending", true, Application.SettingsStore.WriteMode.Direct);
				}

				public static void CompleteStartupCheck()
				{
					Application.SettingsStore.WriteBool("Startup", null, "Pending", false, Application.SettingsStore.WriteMode.Direct);
				}
			}
		}

		/// <summary>
		/// The core needs no service of its own beyond the steps Lifecycle runs.
		/// </summary>
		public static class CoreServices
		{
			public static void Initialize() { }
		}
	}

	/// <summary>
	/// The service host needs nothing beyond the script bridge HookController installs.
	/// </summary>
	public static class ServiceHost
	{
		public static void Initialize() { }
	}

	namespace Application.Shell
	{
		/// <summary>
		/// Module 0x03: ending the session without closing the host (Terminate with
		/// DispatchKind.Active) or with it (Idle).
		/// </summary>
		public static class ShellHandler
		{
			public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
			{
				return false;
			}

			public static bool HandleValue(Bridges.StateCommand command, object value)
			{
				if (command != Bridges.StateCommand.Terminate)
					return false;
				Lifecycle.SessionEvents.Terminate((Lifecycle.SessionEvents.DispatchKind)value);
				return true;
			}
		}
	}

	namespace Application.Startup
	{
		/// <summary>
		/// Module 0x04: whether the last start failed before it completed.
		/// </summary>
		public static class StartupHandler
		{
			public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
			{
				if (command != Bridges.MenuCommand.StartupCheckFailed)
					return false;
				value = AppCore.RestartLauncher.StartupChecker.LastStartFailed;
				return true;
			}

			public static bool HandleValue(Bridges.StateCommand command, object value)
			{
				return false;
			}
		}
	}

	namespace Extensions
	{
		/// <summary>
		/// Module 0x09: no extension is part of this back end, so every command is refused.
		/// </summary>
		public static class ExtensionHandler
		{
			public static bool HandleValue(Bridges.StateCommand command, object value)
			{
				return false;
			}
		}
	}
}
