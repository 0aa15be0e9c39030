// Definitions the ACPI control shares with the host: the device descriptors of the loaded ACPI
// model (AcpiDevice.GetAll/GetAt/GetFlags) and the entries of the ACPI call trace (AcpiState).
using System;

namespace NHC_DEFINITION.ฑ.ฐ
{
	/// <summary>State bits of the ACPI control (AcpiDevice.GetFlags).</summary>
	[Flags]
	public enum __n5015569f0fd7101ab9f65840
	{
		Present = 1, Loaded = 2, Enabled = 4, StateReady = 8, Pending = 16
	}

	/// <summary>One device of the ACPI model: its index and its description.</summary>
	public class ฏ
	{
		public int ވ;
		public ฒ ๅ;

		public class ฒ
		{
			public string ӛ, ๆ, __nc873c90ed989f8c1a2f9a608, __n28ddf6fa960f948c9f71bf6d;
			public int Ⴊ, Ⴀ, __n79fa9a1aef31f7f9c5571be1, ไ;
			public bool ݢ, Ⴂ, ԇ, Ⴁ, Ⴆ, Ⴉ, Ⴃ, Ⴄ, Ⴅ, Ⴇ, Ⴈ, Ⴋ;
			public ณ[] __n3af242a15d4b9d3bb2e4b13f;

			/// <summary>One element (value) of a device.</summary>
			public class ณ
			{
				public string ๆ, __nc873c90ed989f8c1a2f9a608, ӛ, __n265cc95bb654081550eb0afc, Ⴌ;
				public int Ⴀ;
				public bool Ⴍ;
				public double ӡ;
				public Ⴏ Ⴎ;
			}

			/// <summary>Write options of an element: default, maximum, minimum, increment, writable.</summary>
			public class Ⴏ
			{
				public double Ⴔ, Ⴒ, Ⴑ, Ⴓ;
				public bool Ⴐ;
			}
		}
	}
}

namespace NHC_DEFINITION.Shared.Acpi.Trace
{
	/// <summary>What a trace entry records: one slot of the ACPI wrapper, or a device class call.</summary>
	public enum HookId
	{
		MethodCall, MethodGetValue, MethodSetValue, MethodSetValueWithReturn, MethodCallArray,
		PackageRead, PackageWrite, BufferRead, BufferWrite, NameRead, NameWrite,
		FieldRead, FieldWrite, FieldReadByOffset, FieldWriteByOffset,
		ExecuteMethodRead, ExecuteMethodWrite, GetMethodData, SetMethodData,
		AcpiInitClass, AcpiRefreshClass, AcpiCloseClass, AcpiCallFunction
	}

	/// <summary>One entry of the ACPI call trace.</summary>
	public class TraceEntry
	{
		public DateTime Time;
		public HookId Id;
		public bool Success;
		public string Names;
		public string Details;
		public int Value;
		public int Type;
		public int Result;
	}
}
