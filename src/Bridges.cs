namespace DORDEREX
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Reflection;
	using System.Threading;

	/// <summary>
	/// The commands the host sends and the bridge through which the program talks back to the host.
	/// </summary>
	public static class Bridges
	{
		public enum HookMode { Default }

		// A command's top byte is its family, its second byte the module RouteCall/RouteValue/RouteSignal send it to.
		public enum MenuCommand : uint
		{
			Group = 0x01000000,
			// module 0x01
			// module 0x02
			UninstallDriver = 0x01020001,
			// module 0x03
			// module 0x04
			StartupCheckFailed = 0x01040001,
			// module 0x05
			Menu021 = 0x01050021, Menu022 = 0x01050022, Menu023 = 0x01050023, Menu024 = 0x01050024, Menu025 = 0x01050025,
			Menu026 = 0x01050026, Menu027 = 0x01050027, Menu028 = 0x01050028, Menu029 = 0x01050029, Menu030 = 0x01050030,
			Menu031 = 0x01050031, Menu032 = 0x01050032, Menu033 = 0x01050033, Menu034 = 0x01050034, Menu035 = 0x01050035,
			// module 0x06
			GetPowerSource = 0x01060001, GetBatteryStatus = 0x01060002,
			// module 0x07
			Menu042 = 0x01070042, Menu043 = 0x01070043, Menu044 = 0x01070044, Menu045 = 0x01070045, Menu046 = 0x01070046,
			Menu047 = 0x01070047, Menu048 = 0x01070048, Menu049 = 0x01070049, Menu050 = 0x01070050, Menu051 = 0x01070051,
			Menu052 = 0x01070052, Menu053 = 0x01070053, Menu054 = 0x01070054, Menu055 = 0x01070055, Menu056 = 0x01070056,
			Menu057 = 0x01070057, Menu058 = 0x01070058,
			// module 0x08
			GetThermalZonesPresent = 0x01080001, GetThermalZoneActive = 0x01080002, GetThermalZones = 0x01080003, GetThermalZoneFlags = 0x01080004, GetThermalZoneTemperature = 0x01080005, GetActiveThermalZone = 0x01080006, DisassembleAcpiTables = 0x01080007, GetVirtualMethods = 0x01080008,
			// module 0x0A
			ReadSetting = 0x010A0001,
			// module 0x0B
			ProcessorSpeedState = 0x010B0001,
			// module 0x0C
			// module 0x0D
			PowerSchemes = 0x010D0001, PowerSchemesActive = 0x010D0002,
			// module 0x0F
			Menu102 = 0x010F0102, GetCpuSensorsReady = 0x010F0001, GetMonitoringEnabled = 0x010F0002, GetSensorValue = 0x010F0003,
			// module 0x11
			GetMemoryStatus = 0x01110001,
			// module 0x12
			GetOsVersion = 0x01120001, GetOsServicePack = 0x01120002, GetOsName = 0x01120003, GetOsArchitecture = 0x01120004,
			// module 0x13
			HardwareReport = 0x01130001, SmbiosTables = 0x01130002,
		}

		public enum StateCommand : uint
		{
			Group = 0x02000000,
			// Outside every routed module: it only stores the context for the next command.
			SetContext = 0x02000001,
			// module 0x01
			Restart = 0x02010001,
			// module 0x02
			// module 0x03
			Terminate = 0x02030001,
			// module 0x04
			// module 0x05
			State27 = 0x02050027, RunFromArray = 0x02050001, ValidateState = 0x02050002, CommitState = 0x02050003, ValidateStateList = 0x02050004,
			// module 0x07
			State30 = 0x02070030, State31 = 0x02070031, State32 = 0x02070032, State33 = 0x02070033, State34 = 0x02070034,
			State35 = 0x02070035, State36 = 0x02070036, State37 = 0x02070037, State38 = 0x02070038,
			// module 0x08
			SetActiveThermalZone = 0x02080001,
			// module 0x09
			// module 0x0A
			WriteSetting = 0x020A0001,
			// module 0x0B
			ValidateProcessorSpeed = 0x020B0001, SetSpeedCheckEnabled = 0x020B0002,
			// module 0x0C
			// module 0x0D
			SetPowerScheme = 0x020D0001, SetSchemeProfileIndex = 0x020D0002, ActivatePowerScheme = 0x020D0003,
			// module 0x0F
			State74 = 0x020F0074, SetMonitoringEnabled = 0x020F0001,
			// module 0x12
			ShutDownWithComment = 0x02120001, ShutDown = 0x02120002,
		}

		public enum PlayerCommand : uint
		{
			Group = 0x03000000,
			// module 0x01
			ExitApplication = 0x03010001,
			// module 0x05
			SyncStates = 0x03050001, ReloadStates = 0x03050002,
			// module 0x0C
			ResetScheme = 0x030C0001, RefreshScheme = 0x030C0002, ApplyProcessorSpeeds = 0x030C0003,
			// module 0x0D
			ReloadPowerSchemes = 0x030D0001,
		}

		/// <summary>
		/// Finds the host's public static methods by name; null when the host type lacks any of them.
		/// </summary>
		static Dictionary<string, MethodInfo> Bind(Type host, params string[] names)
		{
			Dictionary<string, MethodInfo> bound = new Dictionary<string, MethodInfo>();
			foreach (string name in names)
			{
				MethodInfo method = host == null ? null : host.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
				if (method == null)
					return null;
				bound[name] = method;
			}
			return bound;
		}

		static void Call(Dictionary<string, MethodInfo> bound, string name, params object[] args)
		{
			if (bound != null)
				bound[name].Invoke(null, args);
		}

		/// <summary>
		/// The desktop host: shutdown and release of the UI, a flag and posted items.
		/// </summary>
		public static class HookBridge
		{
			static Dictionary<string, MethodInfo> host;

			public static bool IsHooked { get { return host != null; } }

			public static void Install(HookMode mode, Type target)
			{
				host = Bind(target, "Shutdown", "Release", "SetFlag", "Post");
			}

			public static class Commands
			{
				public static class Actions
				{
					public static class StateActions
					{
						public static void Shutdown() { Call(host, "Shutdown"); }
						public static void Release() { Call(host, "Release"); }
					}

					public static class FlagActions
					{
						public static void SetFlag(bool flag) { Call(host, "SetFlag", flag); }
					}

					public static class ItemActions
					{
						public static void Post(object item) { Call(host, "Post", item); }
					}
				}
			}
		}

		/// <summary>
		/// The service host: shell actions, and an event queue the host drains in order.
		/// </summary>
		public static class ScriptBridge
		{
			static Dictionary<string, MethodInfo> host;

			public static bool IsScriptHooked { get { return host != null; } }

			public static void Install(HookMode mode, Type target)
			{
				host = Bind(target, "Close", "Verify", "Enqueue");
			}

			public static class Queues
			{
				public static class QueueOps
				{
					public static class ShellActions
					{
						public static void Close() { Call(host, "Close"); }
						public static void Verify() { Call(host, "Verify"); }
					}

					public static class EventQueue
					{
						static readonly Queue<object> pending = new Queue<object>();

						static void Push(object item)
						{
							lock (pending)
							{
								pending.Enqueue(item);
								while (pending.Count > 0)
									Call(host, "Enqueue", pending.Dequeue());
							}
						}

						public static class Enqueuer
						{
							public static void Enqueue(object item) { Push(item); }
						}

						public static class BoolEnqueuer
						{
							public static void EnqueueFlag(bool flag) { Push(flag); }
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// What the host hands in: its process and the program folder.
	/// </summary>
	public static class Host
	{
		public static Process CurrentProcess { get; set; }

		public static string Label { get; set; }
	}

	/// <summary>
	/// The process-wide lock around dispatch, the lifecycle and power events. Enter reports whether
	/// it took the lock: a thread that already holds it gets false, and Exit(false) releases nothing.
	/// </summary>
	public static class SemaphoreGuard
	{
		static readonly object gate = new object();
		static Thread owner;

		// The lock object is static: it is safe before Initialize and after Uninitialize.
		public static void Initialize() { }

		public static void Uninitialize() { }

		public static bool Enter()
		{
			if (owner == Thread.CurrentThread)
				return false;
			Monitor.Enter(gate);
			owner = Thread.CurrentThread;
			return true;
		}

		public static void Exit(bool taken)
		{
			if (!taken)
				return;
			owner = null;
			Monitor.Exit(gate);
		}

		public static bool ٻ() { return Enter(); }

		public static void ټ(bool taken) { Exit(taken); }
	}

	namespace Events
	{
		public static class SessionEvents
		{
			/// <summary>
			/// Starts the program once the host's bridge is in place.
			/// </summary>
			public static void Notify()
			{
				Lifecycle.SessionEvents.Initialize();
			}
		}
	}
}
