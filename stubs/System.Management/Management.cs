// Stand-in for WMI (the framework's System.Management), which Mono does not implement.
// It answers "select Prop, ... from Class" (or "select * from Class") queries from the machine
// description: every [wmi Class] section of the *.ini files in the folder named by env
// NHC_MACHINE, else the "machine" folder next to this assembly, is one instance of Class, its
// "Name = value" lines its properties. A value reads as bool (true/false), as UInt64 (decimal
// digits), else as a string; a missing property reads as null, an unselected one throws.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ObjectQuery
	{
		public ObjectQuery(string query)
		{
			QueryString = query;
		}

		public string QueryString { get; set; }
	}

	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly ObjectQuery query;

		public ManagementObjectSearcher(ObjectQuery query)
		{
			this.query = query;
		}

		public ManagementObjectCollection Get()
		{
			Match m = Regex.Match(query.QueryString, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
			if (!m.Success)
			{
				throw new ManagementException("Invalid query");
			}
			string[] selected = m.Groups[1].Value.Trim() == "*" ? null : Regex.Split(m.Groups[1].Value.Trim(), @"\s*,\s*");
			List<ManagementBaseObject> rows = new List<ManagementBaseObject>();
			foreach (Dictionary<string, string> instance in MachineDescription.Instances(m.Groups[2].Value))
			{
				rows.Add(new ManagementObject(instance, selected));
			}
			return new ManagementObjectCollection(rows);
		}

		public void Dispose() { }
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementBaseObject> rows;

		internal ManagementObjectCollection(List<ManagementBaseObject> rows)
		{
			this.rows = rows;
		}

		public int Count { get { return rows.Count; } }

		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator(rows.GetEnumerator());
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void Dispose() { }

		public class ManagementObjectEnumerator : IEnumerator, IDisposable
		{
			private List<ManagementBaseObject>.Enumerator inner;

			internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator inner)
			{
				this.inner = inner;
			}

			public ManagementBaseObject Current { get { return inner.Current; } }

			object IEnumerator.Current { get { return inner.Current; } }

			public bool MoveNext()
			{
				return inner.MoveNext();
			}

			public void Reset()
			{
				throw new NotSupportedException();
			}

			public void Dispose() { }
		}
	}

	public class ManagementBaseObject : IDisposable
	{
		private readonly Dictionary<string, string> properties;
		private readonly string[] selected;

		internal ManagementBaseObject(Dictionary<string, string> properties, string[] selected)
		{
			this.properties = properties;
			this.selected = selected;
		}

		public object this[string propertyName]
		{
			get
			{
				if (selected != null && Array.FindIndex(selected, s => string.Equals(s, propertyName, StringComparison.OrdinalIgnoreCase)) < 0)
				{
					throw new ManagementException("Not found");
				}
				string value;
				if (!properties.TryGetValue(propertyName, out value))
				{
					return null;
				}
				bool flag;
				if (bool.TryParse(value, out flag))
				{
					return flag;
				}
				ulong number;
				if (Regex.IsMatch(value, @"^\d+$") && ulong.TryParse(value, out number))
				{
					return number;
				}
				return value;
			}
		}

		public void Dispose() { }
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Dictionary<string, string> properties, string[] selected) : base(properties, selected) { }
	}

	/// <summary>
	/// Reads the [wmi Class] sections of the machine description, on every query.
	/// </summary>
	internal static class MachineDescription
	{
		internal static List<Dictionary<string, string>> Instances(string className)
		{
			List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
			string folder = Environment.GetEnvironmentVariable("NHC_MACHINE");
			if (string.IsNullOrEmpty(folder))
			{
				folder = Path.Combine(Path.GetDirectoryName(typeof(MachineDescription).Assembly.Location), "machine");
			}
			if (!Directory.Exists(folder))
			{
				return result;
			}
			string[] files = Directory.GetFiles(folder, "*.ini");
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				Dictionary<string, string> current = null;
				foreach (string raw in File.ReadAllLines(file))
				{
					string line = raw.Trim();
					if (line.Length == 0 || line[0] == '#' || line[0] == ';')
					{
						continue;
					}
					if (line[0] == '[' && line[line.Length - 1] == ']')
					{
						string section = line.Substring(1, line.Length - 2).Trim();
						current = null;
						if (string.Equals(section, "wmi " + className, StringComparison.OrdinalIgnoreCase))
						{
							current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
							result.Add(current);
						}
						continue;
					}
					int eq = line.IndexOf('=');
					if (current != null && eq > 0)
					{
						current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
					}
				}
			}
			return result;
		}
	}
}
