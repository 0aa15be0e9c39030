using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;

/// <summary>
/// The program's helpers: XML settings files, text, numbers, files and processes. The same set
/// stands as Common, Ԯ and Tools (classes that inherit it), so a nested helper is one type under
/// every name.
/// </summary>
public partial class Utilities
{
	public static string GetText(string key) { return DORDEREX.Language.GetText(key); }

	public class Log : DORDEREX.AppCore.Logging.LogWriter { }

	public class BoolConvert
	{
		public static bool FromInt(int value) { return value != 0; }

		public static int ToNumber(bool value) { return value ? 1 : 0; }
	}

	public class Numeric
	{
		public static int RoundToInt(double value) { return (int)Math.Round(value, MidpointRounding.AwayFromZero); }

		public static double Round(double value) { return Math.Round(value, MidpointRounding.AwayFromZero); }
	}

	public partial class Conversions
	{
		public class Number
		{
			/// <summary>
			/// Decimal, or hexadecimal with 0x; 0 when the text is no number.
			/// </summary>
			public static uint ToUInt32(string text)
			{
				uint value = 0;
				text = (text ?? "").Trim();
				if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
					uint.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
				else
					uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
				return value;
			}

			public static int ToInt32(string text)
			{
				int value = 0;
				text = (text ?? "").Trim();
				if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
					return unchecked((int)ToUInt32(text));
				int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
				return value;
			}

			public static double ToDouble(string text)
			{
				double value = 0;
				double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
				return value;
			}

			public static string ToText(double value) { return value.ToString(CultureInfo.InvariantCulture); }

			/// <summary>
			/// Splits "100MHz" into the number text "100" and the unit "MHz".
			/// </summary>
			public static string SplitUnit(string text, ref string unit)
			{
				text = (text ?? "").Trim();
				int end = 0;
				while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.' || text[end] == '-' || text[end] == '+'))
					end++;
				unit = end < text.Length ? text.Substring(end).Trim() : null;
				return text.Substring(0, end);
			}
		}

		public class Numbers
		{
			public static double ParseDouble(string text, ref bool parsed)
			{
				double value;
				parsed = double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
				return parsed ? value : 0;
			}
		}

		public class Bytes
		{
			public static uint ToUInt32(byte b0, byte b1, byte b2, byte b3) { return (uint)(b0 | b1 << 8 | b2 << 16 | b3 << 24); }
		}

		public partial class ԭ
		{
			/// <summary>
			/// AML code is kept as hexadecimal text; null when the text is not such.
			/// </summary>
			public static byte[] axz(string text)
			{
				if (text == null)
					return null;
				List<byte> bytes = new List<byte>();
				string digits = string.Concat(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
				if (digits.Length % 2 != 0)
					return null;
				for (int i = 0; i < digits.Length; i += 2)
				{
					byte value;
					if (!byte.TryParse(digits.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
						return null;
					bytes.Add(value);
				}
				return bytes.ToArray();
			}
		}
	}

	public class TextTools
	{
		public class StringHelper
		{
			public static bool Contains(string text, string pattern) { return text != null && text.IndexOf(pattern, StringComparison.Ordinal) >= 0; }

			public static int IndexOf(string text, string pattern) { return text == null ? -1 : text.IndexOf(pattern, StringComparison.Ordinal); }

			public static int IndexOf(string text, string pattern, int start) { return text == null ? -1 : text.IndexOf(pattern, start, StringComparison.Ordinal); }

			public static int IndexOf(string text, string pattern, int start, int length, bool ignoreCase)
			{
				if (text == null || pattern == null || start > text.Length)
					return -1;
				return text.IndexOf(pattern, start, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
			}

			public static int aob(string text, string pattern, int start) { return IndexOf(text, pattern, start); }
		}

		/// <summary>
		/// The key is hidden from a reader; no decoder is part of this program, so there is no key.
		/// </summary>
		public class KeyCodec
		{
			public static string Decode(byte[] bytes) { return null; }
		}
	}

	public class Text : TextTools { }


	public class Files
	{
		public class FileHelper
		{
			public static bool Delete(string path)
			{
				try
				{
					if (File.Exists(path))
						File.Delete(path);
					return !File.Exists(path);
				}
				catch
				{
					return false;
				}
			}
		}

		public class FileOps
		{
			/// <summary>
			/// Makes an existing file writable; false when it does not exist.
			/// </summary>
			public static bool CheckFile(string path)
			{
				if (!File.Exists(path))
					return false;
				File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
				return true;
			}
		}
	}

	/// <summary>
	/// An XML settings file: its document and root. Readers of one part of the program add
	/// their own queries in partial files beside it.
	/// </summary>
	public partial class XmlTools
	{
		public partial class XmlConfigReader
		{
			protected XmlDocument document;
			protected XmlElement root;
			protected string filePath;

			/// <summary>
			/// Opens a file whose root element has the given name.
			/// </summary>
			public bool Open(string fileName, string rootName)
			{
				try
				{
					XmlDocument loaded = new XmlDocument();
					loaded.Load(fileName);
					if (loaded.DocumentElement == null || loaded.DocumentElement.Name != rootName)
						return false;
					document = loaded;
					root = loaded.DocumentElement;
					filePath = fileName;
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}

			public void Close()
			{
				document = null;
				root = null;
				filePath = null;
			}

			/// <summary>
			/// The child elements called name under the element at path ("" is the root); null when none.
			/// </summary>
			public XmlNode[] GetNodes(string path, string name)
			{
				if (root == null)
					return null;
				XmlNode parent = string.IsNullOrEmpty(path) ? root : root.SelectSingleNode(path);
				if (parent == null)
					return null;
				List<XmlNode> nodes = new List<XmlNode>();
				foreach (XmlNode child in parent.ChildNodes)
					if (child.NodeType == XmlNodeType.Element && child.Name == name)
						nodes.Add(child);
				return nodes.Count == 0 ? null : nodes.ToArray();
			}

			/// <summary>
			/// The values of the named attributes of a node, null for each one it lacks.
			/// </summary>
			public string[] ReadAttributes(XmlNode node, string[] names)
			{
				string[] values = new string[names.Length];
				for (int i = 0; i < names.Length; i++)
				{
					XmlAttribute attribute = node == null || node.Attributes == null ? null : node.Attributes[names[i]];
					values[i] = attribute == null ? null : attribute.Value;
				}
				return values;
			}

			public string[] GetAttributes(XmlNode node, string[] names) { return ReadAttributes(node, names); }
		}
	}

	public class Xml : XmlTools { }
}

public class Common : Utilities { }

public class Tools : Utilities { }

/// <summary>
/// The same helpers under the namespace Ԯ.
/// </summary>
namespace Ԯ
{
	/// <summary>
	/// Whether a cached value is still the one taken this cycle. Common.UpdateState is this enum.
	/// </summary>
	public enum ݩ { ݪ, ݫ, Done = ݪ, Pending = ݫ }

	public class ॹ
	{
		public static int ॾ(bool value) { return value ? 1 : 0; }
	}

	public class jz
	{
		public class Crc16
		{
			/// <summary>
			/// CRC-16 (polynomial 0xA001, reflected, initial value 0) over the first length bytes.
			/// </summary>
			public static ushort ῂ(ref byte[] data, int length)
			{
				ushort crc = 0;
				for (int i = 0; i < length; i++)
				{
					crc ^= data[i];
					for (int bit = 0; bit < 8; bit++)
						crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
				}
				return crc;
			}
		}
	}

	public class kv
	{
		public class ProcessHelper
		{
			public static bool Start(string path)
			{
				try
				{
					return Process.Start(path) != null;
				}
				catch
				{
					return false;
				}
			}
		}
	}

	public class Conversions : Utilities.Conversions { }

	public class ԭ : Utilities.TextTools { }

	public class ᕲ : Utilities.Files { }
}
