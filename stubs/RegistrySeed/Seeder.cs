// Stand-in for the registry content Windows would hold (CentralProcessor keys, power schemes and
// the like): writes every [registry HKEY_...\path] section of the machine description
// (stubs/machine/*.ini) into Mono's registry, which Mono keeps in files.
// A value is "Name = dword:N" (N decimal or 0x hex), "qword:N", "hex:0a,0b,..." (binary) or a
// string; the name "@" is the key's default value.
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace RegistrySeed
{
	public static class Seeder
	{
		public static int Main(string[] args)
		{
			string machineDir = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine");
			int count = Seed(machineDir);
			Console.WriteLine("{0} registry values written from {1}", count, machineDir);
			return 0;
		}

		/// <summary>
		/// Writes the registry sections of every *.ini in the folder; returns the number of values.
		/// </summary>
		public static int Seed(string machineDir)
		{
			int count = 0;
			string[] files = Directory.GetFiles(machineDir, "*.ini");
			Array.Sort(files, StringComparer.Ordinal);

			foreach (string file in files)
			{
				RegistryKey key = null;

				foreach (string raw in File.ReadAllLines(file))
				{
					string line = raw.Trim();
					if (line.Length == 0 || line[0] == '#' || line[0] == ';')
						continue;

					if (line[0] == '[')
					{
						if (key != null)
							key.Close();
						key = OpenSection(line.Trim('[', ']').Trim());
						continue;
					}

					int eq = line.IndexOf('=');
					if (key == null || eq < 0)
						continue;

					string name = line.Substring(0, eq).Trim();
					SetValue(key, name == "@" ? "" : name, line.Substring(eq + 1).Trim());
					count++;
				}

				if (key != null)
					key.Close();
			}

			return count;
		}

		/// <summary>
		/// Creates the key of a "registry HIVE\path" section; null for any other section.
		/// </summary>
		private static RegistryKey OpenSection(string section)
		{
			if (!section.StartsWith("registry ", StringComparison.OrdinalIgnoreCase))
				return null;

			string path = section.Substring(9).Trim();
			int slash = path.IndexOf('\\');
			string hive = slash < 0 ? path : path.Substring(0, slash);
			string sub = slash < 0 ? "" : path.Substring(slash + 1);
			RegistryKey root;

			switch (hive.ToUpperInvariant())
			{
				case "HKEY_LOCAL_MACHINE": case "HKLM": root = Registry.LocalMachine; break;
				case "HKEY_CURRENT_USER": case "HKCU": root = Registry.CurrentUser; break;
				case "HKEY_CLASSES_ROOT": case "HKCR": root = Registry.ClassesRoot; break;
				case "HKEY_USERS": case "HKU": root = Registry.Users; break;
				case "HKEY_CURRENT_CONFIG": case "HKCC": root = Registry.CurrentConfig; break;
				default: throw new InvalidDataException("Unknown registry hive in [" + section + "]");
			}

			return sub.Length == 0 ? root : root.CreateSubKey(sub);
		}

		private static void SetValue(RegistryKey key, string name, string value)
		{
			if (value.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
				key.SetValue(name, unchecked((int)(uint)ParseNumber(value.Substring(6))), RegistryValueKind.DWord);
			else if (value.StartsWith("qword:", StringComparison.OrdinalIgnoreCase))
				key.SetValue(name, unchecked((long)ParseNumber(value.Substring(6))), RegistryValueKind.QWord);
			else if (value.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
				key.SetValue(name, ParseBytes(value.Substring(4)), RegistryValueKind.Binary);
			else
				key.SetValue(name, Unquote(value), RegistryValueKind.String);
		}

		private static ulong ParseNumber(string text)
		{
			text = text.Trim();
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return ulong.Parse(text, CultureInfo.InvariantCulture);
		}

		private static byte[] ParseBytes(string text)
		{
			string[] parts = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			byte[] bytes = new byte[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				bytes[i] = byte.Parse(parts[i].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return bytes;
		}

		private static string Unquote(string value)
		{
			if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
				return value.Substring(1, value.Length - 2);
			return value;
		}
	}
}
