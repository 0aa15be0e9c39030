namespace DORDEREX
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using DORDEREX.AppCore.Logging;

	/// <summary>
	/// Texts and messages. The texts come from the English text file next to the program; a
	/// message that would be a box goes to standard error and the log. The same service stands
	/// as Ui, nhcKERNEL, SharedMethods, Ӥ, Localization and Reporting.ErrorReporter.
	/// </summary>
	public class Language
	{
		public const string TextFileName = "english.txt";

		static Dictionary<string, string> texts;

		/// <summary>
		/// Loads the English texts from the program folder.
		/// </summary>
		public static void LoadLanguageSetting()
		{
			Dictionary<string, string> loaded = new Dictionary<string, string>();
			string path = (Host.Label ?? "") + TextFileName;
			if (File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path))
				{
					int split = line.IndexOf('=');
					if (split > 0)
						loaded[line.Substring(0, split).Trim()] = line.Substring(split + 1).Replace("\\n", "\n");
				}
			}
			texts = loaded;
		}

		/// <summary>
		/// The text of a key; a key without text is returned as it is.
		/// </summary>
		public static string GetText(string key)
		{
			if (texts == null)
				LoadLanguageSetting();
			string text;
			return key != null && texts.TryGetValue(key, out text) ? text : key;
		}

		public static string Get(string key) { return GetText(key); }

		public static string GetString(string key) { return GetText(key); }

		public static string GetMessageString(string key) { return GetText(key); }

		public static string ӫ(string key) { return GetText(key); }

		/// <summary>
		/// Shows a message: the text of a key, or a text already translated.
		/// </summary>
		protected static void Display(string message, string kind)
		{
			string text = GetText(message);
			Console.Error.WriteLine("[{0}] {1}", kind, text);
			LogWriter.Write(text, kind == "Information" ? LogWriter.Level.Information : LogWriter.Level.Error);
		}

		public class Dialog
		{
			public enum Kind { Error, Fatal }

			public static void Show(string message, Kind kind) { Display(message, kind.ToString()); }
		}

		public class Messages
		{
			public enum Level { Error, Information }

			public enum Kind { Error, Information }

			public static void Show(string message, Level level) { Display(message, level.ToString()); }

			public static void Show(string message, Kind kind) { Display(message, kind.ToString()); }

			public static void ShowKey(string key, Level level) { Display(GetText(key), level.ToString()); }
		}

		public class Notice
		{
			public enum NoticeKind { Error, Information }

			public static void Show(string message, NoticeKind kind) { Display(message, kind.ToString()); }
		}

		public class MessageService
		{
			public enum types { LOG_ERROR, LOG_INFORMATION }

			public static void DisplayMessageService(string message, types type)
			{
				Display(message, type == types.LOG_ERROR ? "Error" : "Information");
			}
		}

		public class Ԁ
		{
			public enum ԉ { Ԋ, Ӕ }

			public static void Ԉ(string message, ԉ kind) { Display(message, kind == ԉ.Ӕ ? "Error" : "Information"); }
		}

		public class Log : LogWriter { }
	}

	public class Ui : Language { }

	public class nhcKERNEL : Language { }

	public class SharedMethods : Language { }

	public class Ӥ : Language { }

	public class Localization : Language { }

	namespace Reporting
	{
		public class ErrorReporter : Language
		{
			public enum Severity { Error, Fatal }

			public static void Report(string key, Severity severity) { Display(key, severity.ToString()); }
		}
	}
}
