using System;
using System.Runtime.InteropServices;
using NHC_DEFINITION;

namespace DORDEREX
{
	public static partial class Hardware
	{
		private partial class DeviceControl
		{
			/// <summary>True once the driver device answers requests.</summary>
			public static bool IsLoaded;

			/// <summary>
			/// Notes whether the driver device is open, what it offers for clock measurement, and
			/// loads the processors' ACPI performance states into Settings.
			/// </summary>
			public static void ApplyDriverState()
			{
				IsLoaded = NativeMethods.Kernel32.IsValidHandle(DeviceHandle.Handle);
				Cpu2.DriverInfo.Loaded = (byte)(IsLoaded ? 1 : 0);
				// The APERF/MPERF counters (CPUID leaf 6 ECX bit 0) drive the clock-source override.
				Cpu2.DriverInfo.Features.Supported = Cpu2.Features.Intel.PerformanceFeedback;
				Cpu2.DriverInfo.Features.Enabled = Cpu2.Features.Intel.PerformanceFeedback;
				if (IsLoaded)
				{
					Firmware.DeviceCache.Load(ref Settings);
				}
			}
		}

		public partial class IoControl
		{
			/// <summary>The driver is ready for register requests.</summary>
			public static bool ی;

			public static void Initialize()
			{
				ی = DeviceControl.IsLoaded;
			}

			public static void Stop()
			{
				ی = false;
			}

			/// <summary>Bits lowBit..highBit of value.</summary>
			private static uint Field(uint value, int lowBit, int highBit)
			{
				int width = highBit - lowBit + 1;
				if (width <= 0)
				{
					return 0;
				}
				value >>= lowBit;
				return width >= 32 ? value : value & ((1u << width) - 1u);
			}

			/// <summary>
			/// Reads MSR msr on a core (-1 for the default one) and returns bits lowBit..highBit of its
			/// low (EAX) or high (EDX) half; for Raw, msr is itself the value.
			/// </summary>
			public static uint ExtractBits(uint msr, int lowBit, int highBit, Core.FieldKind kind, int core)
			{
				if (kind == Core.FieldKind.Raw)
				{
					return msr;
				}
				uint low = 0, high = 0;
				DriverDeviceState.Io.TryRead(msr, ref low, ref high, core);
				return Field(kind == Core.FieldKind.Low ? low : high, lowBit, highBit);
			}

			/// <summary>Several fields of one MSR, read once.</summary>
			public static uint[] ExtractBitsScalar(uint msr, int[] lowBits, int[] highBits, Core.FieldKind[] kinds, int core)
			{
				uint low = 0, high = 0;
				DriverDeviceState.Io.TryRead(msr, ref low, ref high, core);
				uint[] values = new uint[kinds.Length];
				for (int index = 0; index < kinds.Length; index++)
				{
					values[index] = kinds[index] == Core.FieldKind.Raw ? msr : Field(kinds[index] == Core.FieldKind.Low ? low : high, lowBits[index], highBits[index]);
				}
				return values;
			}

			/// <summary>One field from each of several MSRs.</summary>
			public static uint[] ExtractBitsVector(uint[] msrs, int[] lowBits, int[] highBits, Core.FieldKind[] kinds, int core)
			{
				uint[] values = new uint[msrs.Length];
				for (int index = 0; index < msrs.Length; index++)
				{
					values[index] = ExtractBits(msrs[index], lowBits[index], highBits[index], kinds[index], core);
				}
				return values;
			}

			/// <summary>
			/// The MPERF (0xE7) and APERF (0xE8) counts, from the driver's pair request. The request
			/// names no processor, so the core is not passed on.
			/// </summary>
			public static bool TryFetch(ref uint mperf, ref uint aperf, int core)
			{
				return DeviceCall.Fetch(ref mperf, ref aperf);
			}

			private static partial class DeviceCall
			{
				internal static bool Fetch(ref uint firstValue, ref uint secondValue)
				{
					nint buffer = Marshal.AllocHGlobal(12);
					try
					{
						return SendMsrRequest(ref firstValue, ref secondValue, buffer);
					}
					finally
					{
						Marshal.FreeHGlobal(buffer);
					}
				}
			}

			/// <summary>
			/// Menu035: reads the MSRs named in input (uint[] or int[] addresses, optionally with the
			/// processor: object[] { addresses, processor }) into two arrays, EAX halves and EDX halves.
			/// </summary>
			public static bool TryPackArrays(object input, ref object result)
			{
				int core = NativeMethods.DefaultProcessor;
				object[] pair = input as object[];
				if (pair != null && pair.Length == 2)
				{
					input = pair[0];
					core = Convert.ToInt32(pair[1]);
				}
				uint[] msrs = ToUInts(input);
				if (msrs == null || !ی)
				{
					return false;
				}
				uint[] lows = new uint[msrs.Length];
				uint[] highs = new uint[msrs.Length];
				for (int index = 0; index < msrs.Length; index++)
				{
					if (!DriverDeviceState.Io.TryRead(msrs[index], ref lows[index], ref highs[index], core))
					{
						return false;
					}
				}
				result = new object[] { lows, highs };
				return true;
			}

			/// <summary>Menu034: the CPUID leaf in input as a buffer of its four registers EAX..EDX.</summary>
			public static bool TryPackBuffer(object input, ref object result)
			{
				if (input == null || !ی)
				{
					return false;
				}
				uint[] buffer = new uint[4];
				if (!CpuProbe.CpuidResult.ReadBuffer(Convert.ToUInt32(input), ref buffer[0], ref buffer[1], ref buffer[2], ref buffer[3]))
				{
					return false;
				}
				result = buffer;
				return true;
			}

			/// <summary>
			/// RunFromArray: writes MSRs from an array of { address, EAX, EDX } triples, optionally
			/// with the processor: object[] { triples, processor }.
			/// </summary>
			public static bool TryRunFromArray(object value)
			{
				int core = NativeMethods.DefaultProcessor;
				object[] pair = value as object[];
				if (pair != null && pair.Length == 2)
				{
					value = pair[0];
					core = Convert.ToInt32(pair[1]);
				}
				uint[] items = ToUInts(value);
				if (items == null || items.Length == 0 || items.Length % 3 != 0 || !ی)
				{
					return false;
				}
				for (int index = 0; index < items.Length; index += 3)
				{
					uint returned = 0;
					Marshal.WriteInt32(NativeMethods.InputBuffer, 0, (int)WriteMsrFunction);
					Marshal.WriteInt32(NativeMethods.InputBuffer, 4, (int)items[index]);
					Marshal.WriteInt32(NativeMethods.InputBuffer, 8, core);
					Marshal.WriteInt32(NativeMethods.InputBuffer, 12, (int)items[index + 1]);
					Marshal.WriteInt32(NativeMethods.InputBuffer, 16, (int)items[index + 2]);
					if (!NativeMethods.Kernel32.DeviceIoControl(DeviceHandle.Handle, DeviceHandle.ControlCodes.Request, NativeMethods.InputBuffer, 20u, NativeMethods.OutputBuffer, 0u, ref returned, IntPtr.Zero))
					{
						return false;
					}
				}
				return true;
			}

			/// <summary>The driver function that writes one MSR: {fn, msr, processor, EAX, EDX}.</summary>
			private const uint WriteMsrFunction = 0x10u;

			private static uint[] ToUInts(object value)
			{
				Array array = value as Array;
				if (array == null)
				{
					return null;
				}
				uint[] items = new uint[array.Length];
				for (int index = 0; index < items.Length; index++)
				{
					items[index] = unchecked((uint)Convert.ToInt64(array.GetValue(index)));
				}
				return items;
			}
		}

		public partial class ClockController
		{
			/// <summary>The bus clock in MHz: the number in the CPU description's bus field ("100 MHz").</summary>
			internal static double BusClock
			{
				get
				{
					string unit = null;
					return Common.Conversions.Number.ToDouble(Common.Conversions.Number.SplitUnit(ConfigRoot.Processor.Bus, ref unit));
				}
			}
		}

		public partial class Codecs
		{
			public partial class Decoder
			{
				/// <summary>The requested (base) and the current multiplier of a core.</summary>
				public static bool TryDecode(int index, ref uint baseRatio, ref uint currentRatio)
				{
					uint clock = 0;
					return ReadTriple(index, ref baseRatio, ref currentRatio, ref clock);
				}
			}
		}

		public static partial class SampleBuffer
		{
			internal static partial class BufferInitializer
			{
				/// <summary>
				/// The busy share of each processor, in percent, since the previous call (the first
				/// call: since Initialize).
				/// </summary>
				public static double[] ComputeLoads()
				{
					if (!QueryProcessorTimes(ref sampleTicksA, ref sampleTicksB, ref deltaTicks))
					{
						return values;
					}
					for (int index = 0; index < length; index++)
					{
						ulong idle = sampleTicksA[index] - startTicks[index];
						// Kernel time holds the idle time, as on Windows.
						ulong total = sampleTicksB[index] - endTicks[index] + (deltaTicks[index] - elapsedTicks[index]);
						values[index] = total == 0 || idle > total ? 0 : Math.Round((total - idle) * 100.0 / total, 2);
						startTicks[index] = sampleTicksA[index];
						endTicks[index] = sampleTicksB[index];
						elapsedTicks[index] = deltaTicks[index];
					}
					return values;
				}

				/// <summary>Idle, kernel and user times of each processor, in 100 ns units.</summary>
				private static bool QueryProcessorTimes(ref ulong[] idle, ref ulong[] kernel, ref ulong[] user)
				{
					uint returned = 0;
					if (NativeMethods.ProcessorPerformance.NtQuerySystemInformation(SystemProcessorPerformanceInformation, descriptors, descriptorSize, ref returned) != 0)
					{
						return false;
					}
					for (int index = 0; index < length; index++)
					{
						idle[index] = (ulong)descriptors[index].IdleTime;
						kernel[index] = (ulong)descriptors[index].KernelTime;
						user[index] = (ulong)descriptors[index].UserTime;
					}
					return true;
				}

				private const int SystemProcessorPerformanceInformation = 8;
			}
		}

		public static partial class CpuProbe
		{
			public static partial class BitParsing
			{
				internal static partial class BitRangeParser
				{
					private enum BitLevel
					{
						None = 0,
						Eax = 1,
						Ebx = 2,
						Ecx = 3,
						Edx = 4
					}

					/// <summary>
					/// Splits a condition such as "11:8 == 0xF" at op: the left side is a bit range (or
					/// one bit) of value, the right side a number. False when either side is empty.
					/// </summary>
					private static bool ParseBitSpec(string text, string op, ref uint lhs, ref uint rhs, uint value)
					{
						int at = Common.Text.StringHelper.IndexOf(text, op);
						if (at < 0)
						{
							return false;
						}
						string left = text.Substring(0, at).Replace("bit#", "").Replace(" ", "");
						string right = text.Substring(at + op.Length).Replace(" ", "");
						if (left.Length == 0 || right.Length == 0)
						{
							return false;
						}
						lhs = ExtractBits(left, value);
						rhs = ParseNumber(right);
						return true;
					}
				}
			}
		}
	}
}
