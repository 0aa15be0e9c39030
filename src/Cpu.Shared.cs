using System.Xml;

// Shared helper members the CPU files call (Hardware.2.cs, BitParsing.cs, Hardware.8.cs).
public partial class Utilities
{
	public partial class XmlTools
	{
		public partial class XmlConfigReader
		{
			/// <summary>
			/// The index-th element called elem under path (relative to node, or to the root when node
			/// is null; null or "" is the node itself); null past the last one.
			/// </summary>
			private XmlNode FindElement(XmlNode node, string path, string elem, int index)
			{
				XmlNode parent = node ?? root;
				if (parent != null && !string.IsNullOrEmpty(path))
					parent = parent.SelectSingleNode(path);
				if (parent == null)
					return null;
				foreach (XmlNode child in parent.ChildNodes)
					if (child.NodeType == XmlNodeType.Element && child.Name == elem && index-- == 0)
						return child;
				return null;
			}

			/// <summary>
			/// Attribute attr of the index-th element elem under path; found receives the element.
			/// Null when there is no such element or it lacks the attribute.
			/// </summary>
			public string GetAttribute(string path, string elem, string attr, int index, ref XmlNode found)
			{
				return GetAttribute(null, path, elem, attr, index, ref found);
			}

			public string GetAttribute(XmlNode node, string path, string elem, string attr, int index, ref XmlNode found)
			{
				XmlNode element = FindElement(node, path, elem, index);
				if (element == null)
					return null;
				found = element;
				XmlAttribute attribute = element.Attributes == null ? null : element.Attributes[attr];
				return attribute == null ? null : attribute.Value;
			}

			/// <summary>
			/// The attributes attrs of the index-th element elem (null for each one it lacks); null past
			/// the last element.
			/// </summary>
			public string[] Read(XmlNode node, string path, string elem, string[] attrs, int index, ref XmlNode found)
			{
				XmlNode element = FindElement(node, path, elem, index);
				if (element == null)
					return null;
				found = element;
				return ReadAttributes(element, attrs);
			}

			public string Read(XmlNode node, string path, string elem, string attr, int index, ref XmlNode found)
			{
				return GetAttribute(node, path, elem, attr, index, ref found);
			}

			public string Read(XmlNode node, string path, string elem, string attr)
			{
				XmlNode found = null;
				return GetAttribute(node, path, elem, attr, 0, ref found);
			}
		}
	}
}

namespace DORDEREX.Application
{
	public static partial class SettingsStore
	{
		/// <summary>ReadInt without bounds.</summary>
		public static int ReadInt(string section, string[] path, string key, int defaultValue, ReadMode mode)
		{
			return ReadInt(section, path, key, defaultValue, int.MinValue, int.MaxValue, mode);
		}
	}
}
