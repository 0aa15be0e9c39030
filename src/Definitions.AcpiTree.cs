// Definition types of the ACPI thermal zones and virtual AML methods, shared with the host.
using System.Collections.Generic;

namespace NHC_DEFINITION.Sensors.Tree
{
	/// <summary>
	/// One thermal zone: its namespace handle and names, and its trip points, temperature and
	/// timing objects, plus the sensor entries ACPI control modules join to it.
	/// </summary>
	public class NHC_SENSOR_DESC_TREE_ROOT
	{
		public ulong Handle;
		public string Name;
		public string DisplayName;
		public string Source;
		public List<EntryRecord> Entries = new List<EntryRecord>();
		public int TemperatureIndex = -1;

		public enum EntryKind
		{
			Active0, Active1, Active2, Active3, Active4, Active5, Active6, Active7, Active8, Active9,
			CriticalTrip, HotTrip, PassiveTrip, RelativeValues, ThermalConstant1, ThermalConstant2,
			Temperature, SamplingPeriod, MinimumSamplingTime, PollingPeriod, SensorTemperature
		}

		public class EntryRecord
		{
			public EntryKind Kind;
			public ulong MethodHandle;
			public double Value;
			public int DeviceIndex;
			public int ElementIndex;
			public string Name;
			public string Caption;
			public string Key;
			public bool Overridden;

			public EntryRecord(EntryKind kind, ulong methodHandle, double value, int deviceIndex, int elementIndex, string name, string caption, string key)
			{
				Kind = kind;
				MethodHandle = methodHandle;
				Value = value;
				DeviceIndex = deviceIndex;
				ElementIndex = elementIndex;
				Name = name;
				Caption = caption;
				Key = key;
			}
		}
	}
}

namespace NHC_DEFINITION.ฑ.น
{
	/// <summary>
	/// The virtual AML methods: four parallel lists of names, source texts, AML code and
	/// timestamps.
	/// </summary>
	public class __na19c415554c37d02b3dae737
	{
		public List<string> ა = new List<string>();
		public List<string> ბ = new List<string>();
		public List<byte[]> გ = new List<byte[]>();
		public List<string> დ = new List<string>();
	}
}

namespace NHC_DEFINITION.ฑ.ป
{
	/// <summary>
	/// ACPI name segments.
	/// </summary>
	public class ᄤ
	{
		/// <summary>
		/// A 4-character name segment packed little-endian, as text: 0x5F5A545F gives "_TZ_".
		/// </summary>
		public static string ᄨ(uint name)
		{
			return new string(new char[] { (char)(byte)name, (char)(byte)(name >> 8), (char)(byte)(name >> 16), (char)(byte)(name >> 24) });
		}

		public static string ToName(uint name)
		{
			return ᄨ(name);
		}
	}
}
