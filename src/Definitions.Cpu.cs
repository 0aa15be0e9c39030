using System;
using System.Collections.Generic;

// The CPU definition types shared with the host: Hardware.Cpu2 (CpuDefinition), Hardware.ConfigRoot (Core),
// Hardware.Settings (DeviceDefinition), the feature-set tree of Menu032 and the clock-mode enum.
// Each type is partial; the performance-control members live in Definitions.CpuControl.cs.
// Names joined here (one field, several names in the first commit):
//   Performance.Loaded            = ProcessorOptions.MultiplierControl = Cpu.HasMultiplier
//   Performance.HasVoltageControl = ProcessorOptions.ReportsVoltage = Cpu.HasVoltage
//   Performance.Msr.Control/Status = the register pairs the decoder reads
//   CpuSection.Performance.Multiplier/Voltage.Decode/Encode = ProcessorOptions.Converters.Ratio/Voltage.Decode
//                                  = Processor.Conversions.*.ToValue = Cpu.Encoding.*.Decode/Encode
//   Limits.MaximumMultiplier       = Cpu.Limits.MaximumMultiplier (the detected maximum multiplier id)
//   Msr.MsrValues                  = Registers.MsrValues (core temperature register)
//   IsLoaded                       = IsInitialized
//   Settings.Definition            = Saved (the ACPI _PSS records)
//   Cpu2.ClockMhz                  = BaseClock = MaximumClock (registry ~MHz)
//   ClockOptions.BusClock/Mode     = Processor.Bus (number part)/DynamicClock (Hardware.ClockController.BusClock)
// HighBit fields hold the high bit index as written in the XML ("EDX,16,22" gives 16 and 22).
namespace NHC_DEFINITION
{
	public partial class CpuDefinition
	{
		public int ProcessorCount;
		public int ClockMhz;
		public Identification Identity = new Identification();
		public FeatureFlags Features = new FeatureFlags();
		public TopologyInfo Topology = new TopologyInfo();
		public DriverState DriverInfo = new DriverState();

		public partial class Identification
		{
			public enum Manufacturer
			{
				None = 0,
				Intel = 1,
				Amd = 2
			}

			public RegisterSet Registers = new RegisterSet();
			public Manufacturer Vendor;
			public string VendorName;
			public string BrandName;
			public uint ProcessorSignature;
			public uint Family;
			public uint Model;
			public uint Stepping;
			public byte BrandIndex;

			public string GetVendorName(Manufacturer vendor)
			{
				switch (vendor)
				{
					case Manufacturer.Intel: return "GenuineIntel";
					case Manufacturer.Amd: return "AuthenticAMD";
					default: return VendorName;
				}
			}
		}

		public partial class RegisterSet
		{
			public uint MaxStandardLeaf;
			public uint Signature;
			public uint Leaf1Ebx;
			public uint Leaf1Ecx;
			public uint Leaf1Edx;
			public uint MaxExtendedLeaf;
			public uint ExtendedEax;
			public uint ExtendedEbx;
			public uint ExtendedEcx;
			public uint ExtendedEdx;
		}

		public partial class FeatureFlags
		{
			public byte Tsc;
			public byte Msr;
			public byte Mmx;
			public byte Sse;
			public byte Sse2;
			public byte Sse3;
			public byte HyperThreading;
			public IntelFlags Intel = new IntelFlags();
			public AmdFlags Amd = new AmdFlags();

			public class IntelFlags
			{
				public byte Acpi;
				public byte SpeedStep;
				public byte ThermalSensor;
				public byte TurboBoost;
				public byte PerformanceFeedback;
			}

			public class AmdFlags
			{
				public byte ThermalSensor;
			}
		}

		public class TopologyInfo
		{
			public int Packages;
			public int Cores;
		}

		public class DriverState
		{
			public byte Loaded;
			public FeatureState Features = new FeatureState();

			public class FeatureState
			{
				public byte Supported;
				public byte Enabled;
			}
		}
	}

	public partial class Core
	{
		public enum FieldKind
		{
			Raw = 0,
			Low = 1,
			High = 2
		}

		public bool IsLoaded;
		public PerformanceSection Performance = new PerformanceSection();
		public MsrSection Msr = new MsrSection();
		public LimitSection Limits = new LimitSection();
		public CpuSettings CpuSection = new CpuSettings();

		public partial class PerformanceSection
		{
			public bool Loaded;
			public bool HasVoltageControl;
			public PerformanceMsr Msr = new PerformanceMsr();
		}

		public partial class PerformanceMsr
		{
			public RegisterPair Control = new RegisterPair();
			public RegisterPair Status = new RegisterPair();
		}

		public partial class RegisterPair
		{
			public uint MultiplierAddress;
			public FieldKind MultiplierField;
			public int MultiplierLowBit;
			public int MultiplierHighBit;
			public uint VoltageAddress;
			public FieldKind VoltageField;
			public int VoltageLowBit;
			public int VoltageHighBit;
		}

		public partial class MsrSection
		{
			public MsrValueSet MsrValues = new MsrValueSet();
		}

		public partial class MsrValueSet
		{
			public bool Loaded;
			public uint TemperatureRegister;
			public FieldKind TemperatureField;
			public int TemperatureLowBit;
			public int TemperatureHighBit;
		}

		public partial class LimitSection
		{
			public uint MaximumMultiplier;
			public uint MaximumVoltage;
			public uint DefaultState;
		}

		public partial class CpuSettings
		{
			public RangeSet Performance = new RangeSet();
		}

		public partial class RangeSet
		{
			public StepRange Multiplier = new StepRange();
			public StepRange Voltage = new StepRange();
		}

		/// <summary>
		/// One decode range: ids FirstId..LastId stand for the values FirstValue..LastValue in equal
		/// steps (Step per StepId ids).
		/// </summary>
		public partial class StepRange
		{
			public int StepId;
			public uint FirstId;
			public uint LastId;
			public double Step;
			public double FirstValue;
			public double LastValue;

			public double Decode(uint id)
			{
				if (LastId == FirstId)
					return FirstValue;
				return FirstValue + ((double)id - FirstId) * (LastValue - FirstValue) / ((double)LastId - FirstId);
			}

			public uint Encode(double value)
			{
				if (LastValue == FirstValue)
					return FirstId;
				return (uint)Math.Round(FirstId + (value - FirstValue) * ((double)LastId - FirstId) / (LastValue - FirstValue));
			}
		}
	}

	public partial class DeviceDefinition
	{
		public PssTable Definition = new PssTable();

		/// <summary>The processors' ACPI _PSS records of the first processor that has them.</summary>
		public partial class PssTable
		{
			public List<DefinitionEntry> States = new List<DefinitionEntry>();
			public uint Count;
			public uint MaxFrequency;
		}

		/// <summary>One _PSS package: frequency, power, latencies, control and status values.</summary>
		public partial class DefinitionEntry
		{
			public uint SortOrder;
			public uint Power;
			public uint Latency;
			public uint BusMasterLatency;
			public ulong ControlValue;
			public ulong StatusValue;
		}
	}

	public class FeatureSet
	{
		public List<FeatureFunction> Functions = new List<FeatureFunction>();

		public class FeatureFunction
		{
			public enum FunctionKind
			{
				Standard = 1,
				Extended = 2
			}

			public string Input;
			public FunctionKind Kind;
			public List<RegisterInfo> Registers;

			public class RegisterInfo
			{
				public enum RegisterKind
				{
					Eax,
					Ebx,
					Ecx,
					Edx
				}

				public string Info;
				public string Value;
				public string HexValue;
				public RegisterKind Kind;
				public List<BitFieldInfo> BitFields;

				public class BitFieldInfo
				{
					public string Bit;
					public string Name;
					public string Description;
					public string Value;
					public string HexValue;
				}
			}
		}
	}

	public static class __nf4bcdde48f45ac7f1634de1c
	{
		/// <summary>Clock calculation mode: 0-2 with multiplier control, else 10/11.</summary>
		public enum __n64afc2b5d714a05cd1d5183e
		{
			BusTimesRatio = 0,
			Timer = 1,
			Counter = 2,
			RawTimer = 10,
			RawCounter = 11
		}
	}
}
