namespace DORDEREX.AppCore.Logging
{
	using System;
	using System.IO;

	public enum LogCode
	{
		Started, ServiceStart, DesktopStart, Finished,
		NativeInit, GuardInit, SettingsInit, LanguageLoad, SettingsPush, StartupCheck, DriverLoad, CoreInit,
		ServiceStarting, DriverExtracting, DeviceOpenFirst, DeviceOpenRetry, DeviceOpenFailed,
		Event039, Event041, Event042, Event043, Event044, Event045, Event046, Event047, Event048, Event049,
		Event052, Event053, Event054, Event055, Event056, Event057, Event058, Event059, Event065, Event066, Event067,
		AcpiLoadLibrary, AcpiLoadRegistry, AcpiLoadState, AcpiInitializeCallbacks, AcpiInitializeDevices, AcpiFailed,
		AcpiRelease, AcpiDeinitialize,
		InteropRelease, WorkerStart, PowerInit, DispatcherInit, PowerInitModern, PowerInitVista, PowerInitXp,
		SensorStart, MonitorRestart, StartupComplete,
	}

	/// <summary>
	/// The program's log, written to the stream the host hands in. The same logger stands as
	/// Logger, Log and ۉ.
	/// </summary>
	public partial class LogWriter
	{
		public enum Level { Error, Warning, Information }

		public enum Severity { Error, Warning, Information }

		static StreamWriter writer;

		public static bool IsEnabled { get { return writer != null; } }

		public static bool Enabled { get { return IsEnabled; } }

		public static bool Verbose { get { return IsEnabled; } }

		public static bool ی { get { return IsEnabled; } }

		public static bool Open(FileStream stream)
		{
			if (stream == null || !stream.CanWrite)
				return false;
			writer = new StreamWriter(stream) { AutoFlush = true };
			return true;
		}

		public static void Close()
		{
			if (writer != null)
				writer.Dispose();
			writer = null;
		}

		public static void WriteCode(LogCode code)
		{
			Write(code.ToString(), Level.Information);
		}

		public static void Write(string text, Level level)
		{
			if (writer != null)
				writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, text);
		}

		public static void Write(string text, Severity severity)
		{
			Write(text, (Level)severity);
		}
	}

	public class Logger : LogWriter { }

	public class Log : LogWriter { }

	public class ۉ : LogWriter { }
}
