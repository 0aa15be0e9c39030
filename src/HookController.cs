/*
 * Routes numeric commands arriving from the hook bridges to handler classes, choosing each handler
 * from the command's upper bits. The three static TryDispatch methods first require a registered
 * instance and a top byte equal to that command kind's Group value. They then call the matching
 * Route method while holding SemaphoreGuard. The constructor has to run first: it registers the
 * instance, fills the Host fields, and installs either the script bridge or the hook bridge
 * depending on service mode. The context field, set by a SetContext value command, is passed to
 * the call and signal handlers.
 */
namespace DORDEREX
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using Hooking = DORDEREX.Bridges;
	using Routing = DORDEREX.Hardware;

	/// <summary>
	/// 程序服务入口
	/// </summary>
	public class HookController
	{
		/// <summary>
		/// Set by RouteValue on SetContext and cleared by every other value command, so call and
		/// signal handlers see it only until the next non-SetContext value command.
		/// </summary>
		private object context;

		public static bool IsService;

		public static Type HostType;

		/// <summary>
		/// Assigned in the constructor; until then each TryDispatch method returns false without
		/// taking the guard.
		/// </summary>
		public static HookController Instance;

		public static bool TryDispatch(Hooking.MenuCommand command, ref object value)
		{
			if (Instance == null)
			{
				return false;
			}
			// The top byte separates command kinds; for example 0x01050003 masks to 0x01000000,
			// and the call goes ahead only if that equals MenuCommand.Group.
			if (((uint)command & 0xFF000000u) != (uint)Hooking.MenuCommand.Group)
			{
				return false;
			}
			// The result of Enter is handed back to Exit in the finally block, so the guard is
			// released even when the route throws.
			bool taken = SemaphoreGuard.Enter();
			try
			{
				return Instance.RouteCall(command, ref value);
			}
			finally
			{
				SemaphoreGuard.Exit(taken);
			}
		}

		public static bool TryDispatchValue(Hooking.StateCommand command, object value)
		{
			if (Instance == null)
			{
				return false;
			}
			if (((uint)command & 0xFF000000u) != (uint)Hooking.StateCommand.Group)
			{
				return false;
			}
			bool taken = SemaphoreGuard.Enter();
			try
			{
				return Instance.RouteValue(command, value);
			}
			finally
			{
				SemaphoreGuard.Exit(taken);
			}
		}

		public static bool TryDispatchSignal(Hooking.PlayerCommand command)
		{
			if (Instance == null)
			{
				return false;
			}
			if (((uint)command & 0xFF000000u) != (uint)Hooking.PlayerCommand.Group)
			{
				return false;
			}
			bool taken = SemaphoreGuard.Enter();
			try
			{
				return Instance.RouteSignal(command);
			}
			finally
			{
				SemaphoreGuard.Exit(taken);
			}
		}

		public bool RouteCall(Hooking.MenuCommand command, ref object value)
		{
			// The top two bytes pick the handler family; for example 0x01050003 masks to
			// 0x01050000 and goes to CommandRouter. Families with no case, such as 0x01090000,
			// return false.
			switch ((uint)command & 0xFFFF0000u)
			{
				case 0x01010000u:
					return AppCore.CommandHandlers.HandleCall(command, context, ref value);
				case 0x01020000u:
					return ServiceManager.ServiceBindings.HandleCall(command, context, ref value);
				case 0x01030000u:
					return Application.Shell.ShellHandler.HandleCall(command, context, ref value);
				case 0x01040000u:
					return Application.Startup.StartupHandler.HandleCall(command, context, ref value);
				case 0x01050000u:
					return Routing.CommandRouter.HandleCall(command, context, ref value);
				case 0x01060000u:
					return Monitor2.MonitorHandler.HandleCall(command, context, ref value);
				case 0x01070000u:
					return Interop.Acpi.AcpiAccessor.HandleCall(command, context, ref value);
				case 0x01080000u:
					return Interop.Caches.StateReader.HandleCall(command, context, ref value);
				case 0x010A0000u:
					return AppCore.SettingsBridge.HandleCall(command, context, ref value);
				case 0x010B0000u:
					return CodecHost.Codecs.DetailHandler.HandleCall(command, context, ref value);
				case 0x010C0000u:
					return CodecHost.Codecs.CoreHandler.HandleCall(command, context, ref value);
				case 0x010D0000u:
					return CodecHost.Codecs.ExtendedHandler.HandleCall(command, context, ref value);
				case 0x010F0000u:
					return SensorMonitor.PluginBridge.HandleCall(command, context, ref value);
				case 0x01110000u:
					return SystemInfo2.MemoryInfoProvider.HandleCall(command, context, ref value);
				case 0x01120000u:
					return Launcher.LaunchHelpers.HandleCall(command, context, ref value);
				case 0x01130000u:
					return SystemInfo.ReportFactory.HandleCall(command, context, ref value);
			}
			return false;
		}

		public bool RouteValue(Hooking.StateCommand command, object value)
		{
			// SetContext only stores the value and reports success; no handler is called.
			if (command == Hooking.StateCommand.SetContext)
			{
				context = value;
				return true;
			}
			// Every other value command drops the stored context before dispatch, so later calls
			// and signals receive null until SetContext runs again.
			context = null;
			switch ((uint)command & 0xFFFF0000u)
			{
				case 0x02010000u:
					return AppCore.CommandHandlers.HandleValue(command, value);
				case 0x02020000u:
					return ServiceManager.ServiceBindings.HandleValue(command, value);
				case 0x02030000u:
					return Application.Shell.ShellHandler.HandleValue(command, value);
				case 0x02040000u:
					return Application.Startup.StartupHandler.HandleValue(command, value);
				case 0x02050000u:
					return Routing.CommandRouter.HandleValue(command, value);
				case 0x02070000u:
					return Interop.Acpi.AcpiAccessor.HandleValue(command, value);
				case 0x02080000u:
					return Interop.Caches.StateReader.HandleValue(command, value);
				case 0x02090000u:
					return Extensions.ExtensionHandler.HandleValue(command, value);
				case 0x020A0000u:
					return AppCore.SettingsBridge.HandleValue(command, value);
				case 0x020B0000u:
					return CodecHost.Codecs.DetailHandler.HandleValue(command, value);
				case 0x020C0000u:
					return CodecHost.Codecs.CoreHandler.HandleValue(command, value);
				case 0x020D0000u:
					return CodecHost.Codecs.ExtendedHandler.HandleValue(command, value);
				case 0x020F0000u:
					return SensorMonitor.PluginBridge.HandleValue(command, value);
				case 0x02120000u:
					return Launcher.LaunchHelpers.HandleValue(command, value);
			}
			return false;
		}

		public bool RouteSignal(Hooking.PlayerCommand command)
		{
			// Only four families accept signals; any other family returns false.
			switch ((uint)command & 0xFFFF0000u)
			{
				case 0x03010000u:
					return AppCore.CommandHandlers.HandleSignal(command, context);
				case 0x03050000u:
					return Routing.CommandRouter.HandleSignal(command, context);
				case 0x030C0000u:
					return CodecHost.Codecs.CoreHandler.HandleSignal(command, context);
				case 0x030D0000u:
					return CodecHost.Codecs.ExtendedHandler.HandleSignal(command, context);
			}
			return false;
		}

		/// <summary>
		/// 申请宿主启动服务
		/// </summary>
		/// <param name="service">是否以服务的方式启动</param>
		/// <param name="targetType">被测程序执行单元Type</param>
		public HookController(bool service, Type targetType, Process current_process, string nhc_path, FileStream log_file_stream)
		{
			// IsService, the Host fields, Instance and HostType are all set before logging and
			// bridge installation.
			IsService = service;
			// 加载静态变量
			Host.CurrentProcess = current_process;
			Host.Label = nhc_path;
			// 注册自己
			Instance = this;
			HostType = GetType();
			// Logging is optional: when Open returns false, each later WriteCode and the final
			// Close are skipped.
			bool logging = AppCore.Logging.LogWriter.Open(log_file_stream);
			if (logging)
			{
				AppCore.Logging.LogWriter.WriteCode(AppCore.Logging.LogCode.Started);
			}
			// Service mode installs ScriptBridge and desktop mode installs HookBridge, both with
			// HookMode.Default and the given targetType.
			if (IsService)
			{
				if (logging)
				{
					AppCore.Logging.LogWriter.WriteCode(AppCore.Logging.LogCode.ServiceStart);
				}
				Hooking.ScriptBridge.Install(Hooking.HookMode.Default, targetType);
				if (!Hooking.ScriptBridge.IsScriptHooked)
				{
					// If installation did not take, a fatal error is reported and the current
					// process is killed.
					Reporting.ErrorReporter.Report("ERROR_SERVICE_INTERFACE", Reporting.ErrorReporter.Severity.Fatal);
					Host.CurrentProcess.Kill();
				}
			}
			else
			{
				if (logging)
				{
					AppCore.Logging.LogWriter.WriteCode(AppCore.Logging.LogCode.DesktopStart);
				}
				Hooking.HookBridge.Install(Hooking.HookMode.Default, targetType);
				if (!Hooking.HookBridge.IsHooked)
				{
					Reporting.ErrorReporter.Report("ERROR_NHC_INTERFACE", Reporting.ErrorReporter.Severity.Fatal);
					Host.CurrentProcess.Kill();
				}
			}
			if (logging)
			{
				AppCore.Logging.LogWriter.WriteCode(AppCore.Logging.LogCode.Finished);
			}
			// Notify runs after the Finished entry is written and before the log is closed.
			Events.SessionEvents.Notify();
			if (logging)
			{
				AppCore.Logging.LogWriter.Close();
			}
		}
	}
}
