using System;
using System.Xml;

/// <summary>
/// The helper members the ACPI model loader calls: opening the model list by its root name,
/// and adding or updating a Model entry in it (AcpiDllLoader.LocateModelEntry).
/// </summary>
public partial class Utilities
{
	public partial class XmlTools
	{
		public partial class XmlConfigReader
		{
			/// <summary>
			/// Opens the file at path whose root element is rootName; false when it cannot be read
			/// or its root differs.
			/// </summary>
			public bool Load(string path, string rootName, bool writable)
			{
				return Open(path, rootName);
			}

			/// <summary>
			/// Starts a new file at path holding only the root element rootName.
			/// </summary>
			public void Create(string path, string rootName)
			{
				document = new XmlDocument();
				document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
				root = document.CreateElement(rootName);
				document.AppendChild(root);
				filePath = path;
			}

			/// <summary>
			/// A new element called name, appended under the element at path ("" is the root).
			/// </summary>
			public XmlNode AddNode(string path, string name, bool last)
			{
				XmlNode parent = string.IsNullOrEmpty(path) ? root : root.SelectSingleNode(path);
				return parent.AppendChild(document.CreateElement(name));
			}

			/// <summary>
			/// Sets the attributes of a node and saves the file; false when it cannot be saved.
			/// </summary>
			public bool WriteAttributes(XmlNode node, string[] names, string[] values)
			{
				try
				{
					for (int i = 0; i < names.Length; i++)
						((XmlElement)node).SetAttribute(names[i], values[i]);
					document.Save(filePath);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}
	}
}
