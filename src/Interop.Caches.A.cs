// ACPI back end: the handler types that Interop.5.cs binds to the Caches helpers, and the name
// cache of the virtual AML methods that ArrayHelpers.LoadEntries fills.
using System;
using System.Collections.Generic;

namespace DORDEREX
{
	public static partial class Interop
	{
		public partial class Caches
		{
			public delegate bool ValidateNameHandler(string name);
			public delegate bool TryGetIntHandler(string name, ref int value);
			public delegate bool CheckIntHandler(string name, int value);
			public delegate bool TryGetIntRefHandler(string name, int value, ref int result);
			public delegate bool MatchArrayHandler(string name, int[] input, int inputLength, ref int[] output, int outputLength);
			public delegate bool ReadListsHandler(List<string> names, List<byte[]> blocks);
			public delegate bool TryGetStringRefHandler(string name, string path, ref int value);
			public delegate bool CheckStringIntHandler(string name, string path, int value);
			public delegate bool TryGetByteHandler(string name, int index, ref byte value);
			public delegate bool CheckByteHandler(string name, int index, byte value);
			public delegate bool TryLookupIntHandler(string name, ref int value);
			public delegate bool LookupIntHandler(string name, int value);
			public delegate bool TryParseIntHandler(string path, ref int count);
			public delegate bool ParseIntHandler2(string path, int count);
			public delegate bool TryRangeHandler(string path, ref int value, int first, int second, int third);
			public delegate bool RangeHandler(string path, int value, int first, int second, int third);
			public delegate int FormatHandler(string path, string typeName, ref int value, int kind, int size, string tableText);
			public delegate int FormatCountHandler(string path, string typeName, int value, int kind, int size, string tableText);
			public delegate byte[] ExtractBytesHandler(string path);
			public delegate int MeasureHandler(string path, int offset, int length, byte[] buffer);

			/// <summary>
			/// The virtual methods registered with the driver: their names, and per name the two
			/// values PackChunks gave back; fallbackValue is the one from the last entry.
			/// </summary>
			public static class CacheTables
			{
				public static List<string> keys = new List<string>();
				public static List<uint> primaryValues = new List<uint>();
				public static List<uint> secondaryValues = new List<uint>();
				public static uint fallbackValue;
			}

			public partial class ArrayHelpers
			{
				/// <summary>
				/// Looks a virtual method up by name (exact match): first = fallbackValue,
				/// second = its primary value, third = its secondary value.
				/// </summary>
				public static bool TryGetCached(string name, ref uint first, ref uint second, ref uint third)
				{
					int index = CacheTables.keys.IndexOf(name);
					if (index < 0) return false;
					first = CacheTables.fallbackValue;
					second = CacheTables.primaryValues[index];
					third = CacheTables.secondaryValues[index];
					return true;
				}

				/// <summary>
				/// Splits an ACPI path into its 4-character segments, one little-endian uint each,
				/// short segments padded with '_'. A leading '\' is dropped. Example:
				/// "\_SB.PCI0" gives { 0x4253535F ("_SB_"), 0x30494350 ("PCI0") }.
				/// </summary>
				public static uint[] EncodeName(string path)
				{
					string[] segments = path.TrimStart('\\').Split('.');
					uint[] result = new uint[segments.Length];
					for (int i = 0; i < segments.Length; i++)
					{
						string segment = (segments[i] + "____").Substring(0, 4);
						result[i] = (uint)(byte)segment[0] | (uint)(byte)segment[1] << 8 | (uint)(byte)segment[2] << 16 | (uint)(byte)segment[3] << 24;
					}
					return result;
				}
			}
		}
	}
}
