namespace DORDEREX.Application
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// The program's settings: one file in the program folder, one line a value, each value
	/// addressed by section, sub-path and key. Cached reads use the values in memory, Direct
	/// reads and writes go to the file first.
	/// </summary>
	public static partial class SettingsStore
	{
		public enum ReadMode { Cached, Direct }

		public enum WriteMode { Cached, Direct }

		static readonly object sync = new object();
		static Dictionary<string, string> values = new Dictionary<string, string>();

		/// <summary>
		/// The per-user folder an older configuration file is taken over from.
		/// </summary>
		public static string SettingsFolder
		{
			get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar; }
		}

		static string FilePath { get { return ConfigStore.ConfigPath + ConfigStore.ConfigFileName; } }

		public static void Initialize()
		{
			lock (sync)
				Reload();
			ProfileManager.ProfileStore.Load();
		}

		static void Reload()
		{
			Dictionary<string, string> loaded = new Dictionary<string, string>();
			if (File.Exists(FilePath))
			{
				foreach (string line in File.ReadAllLines(FilePath))
				{
					int split = line.IndexOf('=');
					if (split > 0)
						loaded[line.Substring(0, split)] = line.Substring(split + 1);
				}
			}
			values = loaded;
		}

		static string Key(string section, string[] path, string key)
		{
			List<string> parts = new List<string> { section };
			if (path != null)
				parts.AddRange(path);
			parts.Add(key);
			return string.Join("/", parts);
		}

		static string ReadText(string section, string[] path, string key, ReadMode mode)
		{
			lock (sync)
			{
				if (mode == ReadMode.Direct)
					Reload();
				string text;
				return values.TryGetValue(Key(section, path, key), out text) ? text : null;
			}
		}

		static void WriteText(string section, string[] path, string key, string text, WriteMode mode)
		{
			lock (sync)
			{
				if (mode == WriteMode.Direct)
					Reload();
				values[Key(section, path, key)] = text;
				File.WriteAllLines(FilePath, values.Select(pair => pair.Key + "=" + pair.Value).ToArray());
			}
		}

		static T Clamp<T>(T value, T minimum, T maximum) where T : IComparable<T>
		{
			if (value.CompareTo(minimum) < 0)
				return minimum;
			return value.CompareTo(maximum) > 0 ? maximum : value;
		}

		public static bool ReadBool(string section, string[] path, string key, bool defaultValue, ReadMode mode)
		{
			bool value;
			return bool.TryParse(ReadText(section, path, key, mode), out value) ? value : defaultValue;
		}

		public static void WriteBool(string section, string[] path, string key, bool value, WriteMode mode)
		{
			WriteText(section, path, key, value.ToString(), mode);
		}

		public static byte ReadByte(string section, string[] path, string key, byte defaultValue, byte minimum, byte maximum, ReadMode mode)
		{
			byte value;
			return Clamp(byte.TryParse(ReadText(section, path, key, mode), out value) ? value : defaultValue, minimum, maximum);
		}

		public static void WriteByte(string section, string[] path, string key, byte value, WriteMode mode)
		{
			WriteText(section, path, key, value.ToString(CultureInfo.InvariantCulture), mode);
		}

		public static int ReadInt(string section, string[] path, string key, int defaultValue, int minimum, int maximum, ReadMode mode)
		{
			int value;
			return Clamp(int.TryParse(ReadText(section, path, key, mode), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue, minimum, maximum);
		}

		public static void WriteInt(string section, string[] path, string key, int value, WriteMode mode)
		{
			WriteText(section, path, key, value.ToString(CultureInfo.InvariantCulture), mode);
		}

		public static double ReadDouble(string section, string[] path, string key, double defaultValue, double minimum, double maximum, ReadMode mode)
		{
			double value;
			return Clamp(double.TryParse(ReadText(section, path, key, mode), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue, minimum, maximum);
		}

		public static void WriteDouble(string section, string[] path, string key, double value, WriteMode mode)
		{
			WriteText(section, path, key, value.ToString("R", CultureInfo.InvariantCulture), mode);
		}

		/// <summary>
		/// A group of values under one key: each value is read under group/keys[i].
		/// </summary>
		static string[] GroupPath(string[] path, string group)
		{
			return (path ?? new string[0]).Concat(new[] { group }).ToArray();
		}

		public static int[] ReadInt(string section, string[] path, string group, int[] defaults, string[] keys, int[] minimums, int[] maximums, ReadMode mode)
		{
			int[] result = new int[keys.Length];
			for (int i = 0; i < keys.Length; i++)
				result[i] = ReadInt(section, GroupPath(path, group), keys[i], defaults[i], minimums[i], maximums[i], mode);
			return result;
		}

		public static void WriteInt(string section, string[] path, string group, int[] values, string[] keys, WriteMode mode)
		{
			for (int i = 0; i < keys.Length; i++)
				WriteInt(section, GroupPath(path, group), keys[i], values[i], mode);
		}

		public static uint[] ReadUInt(string section, string[] path, string group, uint[] defaults, string[] keys, uint[] minimums, uint[] maximums, ReadMode mode)
		{
			uint[] result = new uint[keys.Length];
			for (int i = 0; i < keys.Length; i++)
			{
				uint value;
				result[i] = Clamp(uint.TryParse(ReadText(section, GroupPath(path, group), keys[i], mode), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaults[i], minimums[i], maximums[i]);
			}
			return result;
		}

		public static void WriteUInt(string section, string[] path, string group, uint[] values, string[] keys, WriteMode mode)
		{
			for (int i = 0; i < keys.Length; i++)
				WriteText(section, GroupPath(path, group), keys[i], values[i].ToString(CultureInfo.InvariantCulture), mode);
		}

		public static double[] ReadDouble(string section, string[] path, string group, double[] defaults, string[] keys, ReadMode mode)
		{
			double[] result = new double[keys.Length];
			for (int i = 0; i < keys.Length; i++)
				result[i] = ReadDouble(section, GroupPath(path, group), keys[i], defaults[i], double.MinValue, double.MaxValue, mode);
			return result;
		}

		public static void WriteDouble(string section, string[] path, string group, double[] values, string[] keys, WriteMode mode)
		{
			for (int i = 0; i < keys.Length; i++)
				WriteDouble(section, GroupPath(path, group), keys[i], values[i], mode);
		}

		/// <summary>
		/// The power profiles: their names and the index of the one in use.
		/// </summary>
		public static class ProfileManager
		{
			public static int GetProfileIndex()
			{
				return ReadInt("Profile", null, "ActiveProfile", 0, 0, Math.Max(ProfileStore.Profiles.Count - 1, 0), ReadMode.Cached);
			}

			public static void SetProfileIndex(int index, bool force)
			{
				if (force || index != GetProfileIndex())
					WriteInt("Profile", null, "ActiveProfile", index, WriteMode.Direct);
			}

			public static class ProfileStore
			{
				public static List<string> Profiles = new List<string>();

				/// <summary>
				/// The profile names are kept as one list separated by ';'.
				/// </summary>
				internal static void Load()
				{
					string names = ReadText("Profile", null, "Profiles", ReadMode.Cached);
					Profiles = string.IsNullOrEmpty(names) ? new List<string>() : names.Split(';').ToList();
				}
			}
		}

		/// <summary>
		/// The driver session's channel.
		/// </summary>
		public class ChannelPump
		{
		}

		/// <summary>
		/// Loads the stored registration values into the settings buffer. It makes no key.
		/// </summary>
		public static class CryptoCore
		{
			public delegate void SettingsLoader(ref string profileName, ref string powerSupplyName, ref string extraName, ref ushort flags, ref byte[] data);

			public static SettingsLoader SettingsLoaderField = Load;

			static void Load(ref string profileName, ref string powerSupplyName, ref string extraName, ref ushort flags, ref byte[] data)
			{
				profileName = ReadText("Registration", null, "ProfileName", ReadMode.Cached) ?? profileName;
				powerSupplyName = ReadText("Registration", null, "PowerSupplyName", ReadMode.Cached) ?? powerSupplyName;
				extraName = ReadText("Registration", null, "ExtraName", ReadMode.Cached) ?? extraName;
			}
		}

		public static partial class LogWriter
		{
		}
	}
}
