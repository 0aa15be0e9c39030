using System.Collections.Generic;

// The performance-control members of the CPU definition types (the types are declared in Definitions.Cpu.cs).
// Names joined here (one thing, several names in the first commit):
//   CpuProfile = Processor; CpuClass.Name = Processor.ClassName; Registers = Msr
//   Performance.Decode = CpuSection.Performance = Processor.Conversions; Decode's Base/Mask/Shift/Offset/Step/Ratio
//     = FirstValue/FirstId/LastValue/LastId/Step/StepId; ToValue = Decode; Processor.VoltageIdRange = its Voltage ids
//   Processor.BitLayout = Processor.RegisterLayout = Performance.Msr (LowBit = MultiplierShift = MultiplierLowBit)
//   CpuSection.VoltageEnabled = Processor.VoltageControl = VoltageControlSupported = Performance.HasVoltageControl
//   Settings.Saved = Definition; Entries = States; Count = StateCount = MaxEnabledStates
//   DefinitionEntry: ClockId = SortOrder, Ratio = HighestRatio = Latency, Voltage = HighestVoltage = BusMasterLatency
//   Table row: Voltage = Power, DefaultVoltage = BasePower, ClockId = SortOrder
namespace NHC_DEFINITION
{
	public partial class Core
	{
		public ProcessorInfo Processor = new ProcessorInfo();
		public ProcessorInfo CpuProfile { get { return Processor; } }
		public ClassInfo CpuClass { get { return Processor.Class; } }
		public MsrSection Registers { get { return Msr; } }

		public Core()
		{
			Performance.Decode = CpuSection.Performance;
			Processor.Conversions = CpuSection.Performance;
			Processor.BitLayout = Performance.Msr;
			Processor.Owner = CpuSection.Owner = Performance;
		}

		public class ClassInfo
		{
			public string Name;
		}

		public partial class ProcessorInfo
		{
			public string ClassName { get { return Class.Name; } set { Class.Name = value; } }
			public ClassInfo Class = new ClassInfo();
			public string Name, CodeName, Bus, MaximumClock, Stepping, Architecture, Cache, maximum_temperature, Power, Image, Text;
			public int DynamicClock;
			public TableSection Performance = new TableSection();
			internal RangeSet Conversions;
			public StepRange VoltageIdRange { get { return Conversions.Voltage; } }
			internal PerformanceMsr BitLayout;
			public PerformanceMsr RegisterLayout { get { return BitLayout; } }
			internal PerformanceSection Owner;
			public bool VoltageControl { get { return Owner.HasVoltageControl; } }
			public bool VoltageControlSupported { get { return Owner.HasVoltageControl; } }
			public bool StatesLoaded;
		}

		public class TableSection
		{
			public TableData Table = new TableData();
		}

		public class TableData
		{
			public List<TableRow> Entries = new List<TableRow>();
		}

		/// <summary>One multiplier id of the P-state table, with its saved and default settings.</summary>
		public partial class TableRow
		{
			public uint MultiplierId, DefaultEnabled, DefaultVoltageId, Enabled, VoltageId, Power, BasePower, SortOrder;
			public uint Voltage { get { return Power; } set { Power = value; } }
			public uint DefaultVoltage { get { return BasePower; } }
			public uint ClockId { get { return SortOrder; } }
		}

		public partial class PerformanceSection
		{
			internal RangeSet Decode;
			public OptionSet Options = new OptionSet();
			public ListSet Filter = new ListSet();
			public ListSet Warning = new ListSet();
		}

		public class OptionSet
		{
			public Flag Due = new Flag();
			public Flag Duf = new Flag();
			public DetectedUse Current = new DetectedUse();
		}

		public class Flag
		{
			public bool Enabled;
		}

		public class DetectedUse
		{
			public bool UseDetectedMultiplierFirst, UseDetectedMultiplierLast, UseDetectedVoltageFirst, UseDetectedVoltageLast;
		}

		public class ListSet
		{
			public IdList Multiplier = new IdList();
		}

		public class IdList
		{
			public List<int> Excluded = new List<int>();
			public List<int> Included = new List<int>();
		}

		public partial class PerformanceMsr
		{
			public BoundsRegisters Bounds = new BoundsRegisters();
			public MsrLimits Limits = new MsrLimits();
		}

		public class BoundsRegisters
		{
			public uint MinMultiplierAddress, MaxMultiplierAddress, MinVoltageAddress, MaxVoltageAddress;
			public FieldKind MinMultiplierField, MaxMultiplierField, MinVoltageField, MaxVoltageField;
			public int MinMultiplierLowBit, MinMultiplierHighBit, MaxMultiplierLowBit, MaxMultiplierHighBit;
			public int MinVoltageLowBit, MinVoltageHighBit, MaxVoltageLowBit, MaxVoltageHighBit;
		}

		public class MsrLimits
		{
			public ulong MultiplierLow, MultiplierHigh, VoltageLow, VoltageHigh;
		}

		public partial class RegisterPair
		{
			public int LowBit { get { return MultiplierLowBit; } }
			public int HighBit { get { return MultiplierHighBit; } }
			public int MultiplierShift { get { return MultiplierLowBit; } }
			public int VoltageShift { get { return VoltageLowBit; } }
		}

		public partial class MsrValueSet
		{
			public bool DukEnabled;
		}

		public partial class CpuSettings
		{
			public OptionSet Options = new OptionSet();
			public DetectedIds Detected = new DetectedIds();
			internal PerformanceSection Owner;
			public bool VoltageEnabled { get { return Owner.HasVoltageControl; } }
		}

		public class DetectedIds
		{
			public uint MultiplierFirstId, MultiplierLastId, VoltageFirstId, VoltageLastId;
			public int MultiplierFirstIndex, MultiplierLastIndex, VoltageFirstIndex, VoltageLastIndex;
		}

		public partial class StepRange
		{
			public double Base { get { return FirstValue; } set { FirstValue = value; } }
			public uint Mask { get { return FirstId; } set { FirstId = value; } }
			public double Shift { get { return LastValue; } set { LastValue = value; } }
			public uint Offset { get { return LastId; } set { LastId = value; } }
			public int Ratio { get { return StepId; } set { StepId = value; } }
			public double ValueStepCount;
			public int IdStepCount;
			public string RangeText;
			public uint Start { get { return FirstId; } }
			public uint End { get { return LastId; } }

			public double ToValue(uint id)
			{
				return Decode(id);
			}
		}
	}

	public partial class DeviceDefinition
	{
		public PssTable Saved { get { return Definition; } }
		public PssTable Active = new PssTable();

		public partial class PssTable
		{
			public List<DefinitionEntry> Entries { get { return States; } }
			public uint StateCount { get { return Count; } set { Count = value; } }
			public uint MaxEnabledStates { get { return Count; } }
		}

		public partial class DefinitionEntry
		{
			public uint ClockId { get { return SortOrder; } set { SortOrder = value; } }
			public uint Ratio { get { return Latency; } set { Latency = value; } }
			public uint HighestRatio { get { return Latency; } set { Latency = value; } }
			public uint Voltage { get { return BusMasterLatency; } set { BusMasterLatency = value; } }
			public uint HighestVoltage { get { return BusMasterLatency; } set { BusMasterLatency = value; } }
		}
	}

	/// <summary>The values the P-state commands take.</summary>
	public static class Definitions
	{
		public static class PowerStates
		{
			/// <summary>One row of the P-state table (by index): its enable flag and voltage id.</summary>
			public class CoreState
			{
				public int Index;
				public uint Enabled;
				public uint VoltageId;
			}

			public class StateList
			{
				public List<CoreState> States = new List<CoreState>();
			}

			/// <summary>A row's power at another voltage id (Menu033).</summary>
			public class FrequencyState
			{
				public uint VoltageId;
				public uint DefaultVoltageId;
				public uint DefaultVoltage;
			}
		}
	}

	/// <summary>The start switches; Arguments.Matches tells whether one is there.</summary>
	public static class __n6900b00ec5d59a864a307565
	{
		/// <summary>Adds a switch to the arguments when it is not there yet.</summary>
		public static void add_ฦ(string key, ref string arguments)
		{
			if (!Arguments.Matches(key, arguments))
				arguments = string.IsNullOrEmpty(arguments) ? key : arguments + " " + key;
		}
	}
}
