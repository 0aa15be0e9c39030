namespace DORDEREX.Application
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	public static partial class SettingsStore
	{
		/// <summary>
		/// The saved copies of the virtual AML methods: under [section]/VirtualMethods a count and,
		/// per method, its name, source, AML code and timestamp (source and code in base 64).
		/// </summary>
		public static partial class LogWriter
		{
			public static void cgp(string section, ref List<string> names, ref List<string> sources, ref List<byte[]> codes, ref List<string> timestamps, ReadMode mode)
			{
				string[] path = { "VirtualMethods" };
				int count = ReadInt(section, path, "Count", 0, 0, int.MaxValue, mode);
				if (count == 0)
					return;

				names = new List<string>(count);
				sources = new List<string>(count);
				codes = new List<byte[]>(count);
				timestamps = new List<string>(count);
				for (int i = 0; i < count; i++)
				{
					string[] item = { "VirtualMethods", i.ToString() };
					names.Add(ReadText(section, item, "Name", ReadMode.Cached));
					sources.Add(Encoding.UTF8.GetString(Convert.FromBase64String(ReadText(section, item, "Source", ReadMode.Cached) ?? "")));
					codes.Add(Convert.FromBase64String(ReadText(section, item, "Code", ReadMode.Cached) ?? ""));
					timestamps.Add(ReadText(section, item, "Timestamp", ReadMode.Cached));
				}
			}

			public static void cgr(string section, List<string> names, List<string> sources, List<byte[]> codes, List<string> timestamps, WriteMode mode)
			{
				for (int i = 0; i < names.Count; i++)
				{
					string[] item = { "VirtualMethods", i.ToString() };
					WriteText(section, item, "Name", names[i], mode);
					WriteText(section, item, "Source", Convert.ToBase64String(Encoding.UTF8.GetBytes(sources[i])), WriteMode.Cached);
					WriteText(section, item, "Code", Convert.ToBase64String(codes[i]), WriteMode.Cached);
					WriteText(section, item, "Timestamp", timestamps[i], WriteMode.Cached);
				}
				WriteInt(section, new string[] { "VirtualMethods" }, "Count", names.Count, WriteMode.Cached);
			}
		}
	}
}
