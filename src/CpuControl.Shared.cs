using System;
using System.Globalization;
using System.Xml;

/// <summary>
/// The helper members the CPU performance-control loader calls: its queries on the XML settings
/// file, the number texts it parses and rounding.
/// </summary>
public partial class Utilities
{
	public partial class XmlTools
	{
		public partial class XmlConfigReader
		{
			/// <summary>
			/// The first element called elem anywhere under the root whose name attribute is name.
			/// </summary>
			public XmlNode SelectNode(string elem, string name)
			{
				if (root == null)
					return null;
				foreach (XmlNode node in root.GetElementsByTagName(elem))
					if (node.Attributes["name"] != null && node.Attributes["name"].Value == name)
						return node;
				return null;
			}

			/// <summary>
			/// An attribute of the node at path under node (null: the node itself) when that node is an elem element.
			/// </summary>
			public string GetAttribute(XmlNode node, string path, string attr, string elem)
			{
				XmlNode target = path == null ? node : node?.SelectSingleNode(path);
				if (target == null || target.Name != elem || target.Attributes[attr] == null)
					return null;
				return target.Attributes[attr].Value;
			}

			/// <summary>
			/// The first child element called name; null when there is none.
			/// </summary>
			public XmlNode GetChild(XmlNode node, string name)
			{
				if (node == null)
					return null;
				foreach (XmlNode child in node.ChildNodes)
					if (child.NodeType == XmlNodeType.Element && child.Name == name)
						return child;
				return null;
			}

			public XmlNode GetChildNode(XmlNode node, string name) { return GetChild(node, name); }

			/// <summary>
			/// The attributes of node/group/elem, null for each one it lacks; null when the element is
			/// missing or has none of them.
			/// </summary>
			public string[] GetValue(XmlNode node, string group, string elem, string[] attrs)
			{
				XmlNode target = GetChild(GetChild(node, group), elem);
				if (target == null)
					return null;
				string[] values = ReadAttributes(target, attrs);
				return Array.TrueForAll(values, v => v == null) ? null : values;
			}

			public string GetValue(XmlNode node, string group, string elem, string attr)
			{
				string[] values = GetValue(node, group, elem, new string[] { attr });
				return values == null ? null : values[0];
			}

			/// <summary>
			/// The attributes of node/elem/path.../leaf, null for each one it lacks; null when there is
			/// no elem under node. A missing element further down gives an array of nulls.
			/// </summary>
			public string[] ReadElement(XmlNode node, string elem, string[] path, string leaf, string[] attrs)
			{
				XmlNode target = GetChild(node, elem);
				if (target == null)
					return null;
				foreach (string part in path)
					target = GetChild(target, part);
				return ReadAttributes(GetChild(target, leaf), attrs);
			}

			/// <summary>
			/// The attribute of the index-th elem element under node (or under node/path); null past the last.
			/// </summary>
			public string ReadElement(XmlNode node, string path, string elem, string attr, int index, ref XmlNode found)
			{
				XmlNode parent = path == null ? node : node?.SelectSingleNode(path);
				if (parent == null)
					return null;
				int count = 0;
				foreach (XmlNode child in parent.ChildNodes)
					if (child.NodeType == XmlNodeType.Element && child.Name == elem && count++ == index)
					{
						found = child;
						return child.Attributes[attr] == null ? null : child.Attributes[attr].Value;
					}
				return null;
			}
		}
	}

	public class NumberText
	{
		public class Text : Conversions.Number
		{
			public static ulong ToUInt64(string text)
			{
				ulong value = 0;
				text = (text ?? "").Trim();
				if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
					ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
				else
					ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
				return value;
			}
		}
	}

	public class Rounding
	{
		public static uint ToUInt(double value) { return (uint)Math.Round(value, MidpointRounding.AwayFromZero); }
	}
}
