/*
 * Brings up the hardware layer in a fixed order and fills the shared CPU, device and configuration
 * definitions held in static fields. CpuProbe reads the processor count and clock from the
 * registry, then sends driver queries for CPUID identity and feature bits, then works out package
 * and core counts. Later steps such as SampleBuffer read those results, so CpuProbe must run
 * first. Start, Stop and Flush are thin entry points that forward to the other subsystems, and
 * CpuidResult sends single CPUID-leaf queries to the driver whenever a feature check needs one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using GARVETRA_DEFINITION = NHC_DEFINITION;

namespace DORDEREX
{
	public static partial class Hardware
	{
		/// <summary>
		/// Runs the start-up steps in sequence and logs an event code before each step after the
		/// probe when verbose logging is on. SampleBuffer is sized from Cpu2.ProcessorCount, which
		/// CpuProbe fills, so the probe must stay ahead of it.
		/// </summary>
		public static void Initialize()
		{
			bool verbose = AppCore.Logging.Log.Verbose;
			if (verbose)
			{
				AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event048);
			}
			CpuProbe.Initialize();
			if (verbose)
			{
				AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event049);
			}
			DeviceControl.ApplyDriverState();
			if (verbose)
			{
				AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event056);
			}
			IoControl.Initialize();
			if (verbose)
			{
				AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event057);
			}
			Cpu.Initialize();
			if (verbose)
			{
				AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event065);
			}
			SampleBuffer.Initialize(Cpu2.ProcessorCount);
			if (verbose)
			{
				AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event066);
			}
			ClockController.Initialize();
		}

		public static void Start()
		{
			Cpu.Start();
			ClockController.ClockSource.Initialize();
		}

		public static void Stop()
		{
			IoControl.Stop();
		}

		/// <summary>
		/// Clears collected samples, clock modes and sensor-reader state without tearing down the
		/// driver or the CPU definitions.
		/// </summary>
		public static void Flush()
		{
			SampleBuffer.Reset();
			ClockController.ResetModes();
			Codecs.SensorReader.Reset();
		}

		public static GARVETRA_DEFINITION.CpuDefinition Cpu2;

		public static GARVETRA_DEFINITION.DeviceDefinition Settings;

		public static GARVETRA_DEFINITION.Core ConfigRoot;

		/// <summary>
		/// Creates the three shared definitions before any member of Hardware runs, so CpuProbe can
		/// write into them without null checks.
		/// </summary>
		static Hardware()
		{
			Cpu2 = new GARVETRA_DEFINITION.CpuDefinition();
			Settings = new GARVETRA_DEFINITION.DeviceDefinition();
			ConfigRoot = new GARVETRA_DEFINITION.Core();
		}

		public static partial class CpuProbe
		{
			public static void Initialize()
			{
				ReadRegistryCpuInfo();
				ReadCacheInfo();
				UpdateThreadLimits();
			}

			/// <summary>
			/// Sets ProcessorCount from the number of subkeys under the CentralProcessor key and
			/// reads the clock from processor 0. Any exception is swallowed, so a missing key or
			/// denied access leaves the defaults in place.
			/// </summary>
			private static void ReadRegistryCpuInfo()
			{
				try
				{
					RegistryKey processors = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor");
					if (processors != null)
					{
						Cpu2.ProcessorCount = processors.SubKeyCount;
						RegistryKey first = processors.OpenSubKey("0");
						if (first != null)
						{
							// A missing or non-integer value leaves the clock speed unset.
							if (first.GetValue("~MHz") is int clock)
								Cpu2.ClockMhz = clock;
							first.Close();
						}
						processors.Close();
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Sends the ReadCpuInfo command through the driver and unpacks a 108-byte reply: ten
			/// register words at 0–36, the vendor code at 40, a names flag at 44, a 12-byte vendor
			/// string at 48 and a 48-byte brand string at 60 (60 + 48 = 108). On failure it returns
			/// false before touching Cpu2 or running DispatchState.
			/// </summary>
			private static bool ReadCacheInfo()
			{
				Marshal.WriteInt32(NativeMethods.InputBuffer, 0, (int)DeviceHandle.DriverConstants.Command.ReadCpuInfo);
				uint returned = 0u;
				bool ok = NativeMethods.Kernel32.DeviceIoControl(DeviceHandle.Handle, DeviceHandle.ControlCodes.Query, NativeMethods.InputBuffer, 4u, NativeMethods.OutputBuffer, 108u, ref returned, IntPtr.Zero);
				if (!ok)
				{
					return false;
				}
				Cpu2.Identity.Registers.MaxStandardLeaf = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 0);
				Cpu2.Identity.Registers.Signature = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 4);
				Cpu2.Identity.Registers.Leaf1Ebx = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 8);
				Cpu2.Identity.Registers.Leaf1Ecx = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 12);
				Cpu2.Identity.Registers.Leaf1Edx = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 16);
				Cpu2.Identity.Registers.MaxExtendedLeaf = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 20);
				Cpu2.Identity.Registers.ExtendedEax = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 24);
				Cpu2.Identity.Registers.ExtendedEbx = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 28);
				Cpu2.Identity.Registers.ExtendedEcx = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 32);
				Cpu2.Identity.Registers.ExtendedEdx = (uint)Marshal.ReadInt32(NativeMethods.OutputBuffer, 36);
				Cpu2.Identity.Vendor = (GARVETRA_DEFINITION.CpuDefinition.Identification.Manufacturer)Marshal.ReadInt32(NativeMethods.OutputBuffer, 40);
				bool hasNames = Convert.ToBoolean(Marshal.ReadInt32(NativeMethods.OutputBuffer, 44));
				if (hasNames)
				{
					char[] vendor = new char[12];
					for (int index = 0; index < 12; index++)
					{
						vendor[index] = (char)Marshal.ReadByte(NativeMethods.OutputBuffer, 48 + index);
					}
					Cpu2.Identity.VendorName = new string(vendor);
					// One extra slot is set to a space after the 48 brand bytes, and embedded NULs
					// are turned into spaces, so the string keeps its full 49-character length.
					char[] brand = new char[49];
					for (int index = 0; index < 48; index++)
					{
						brand[index] = (char)Marshal.ReadByte(NativeMethods.OutputBuffer, 60 + index);
					}
					brand[48] = ' ';
					Cpu2.Identity.BrandName = new string(brand);
					Cpu2.Identity.BrandName = Cpu2.Identity.BrandName.Replace("\0", " ");
				}
				if (!hasNames || string.IsNullOrEmpty(Cpu2.Identity.BrandName))
				{
					Cpu2.Identity.BrandName = string.Concat(Localization.GetText("TEXT_PROCESSOR"), " 0");
				}
				Cpu2.Identity.ProcessorSignature = Cpu2.Identity.Registers.Signature;
				uint signature = Cpu2.Identity.ProcessorSignature;
				// The family is the base family in the low 4 bits ORed with the extended family
				// shifted into bits 4–11. For example, signature 0x000906EA gives family 0x6,
				// model 0x9E (extended model 0x9 over base model 0xE) and stepping 0xA.
				Cpu2.Identity.Family = signature >> 16 & 0xFF0u | signature >> 8 & 0xFu;
				Cpu2.Identity.Model = signature >> 12 & 0xF0u | signature >> 4 & 0xFu;
				Cpu2.Identity.Stepping = signature & 0xFu;
				Cpu2.Identity.BrandIndex = (byte)Cpu2.Identity.Registers.Leaf1Ebx;
				DispatchState();
				return ok;
			}

			/// <summary>
			/// The common leaf-1 flags are set for every vendor. After that, only Intel or AMD
			/// receive their vendor-specific flags, and any other vendor is left with just the
			/// common set.
			/// </summary>
			private static void DispatchState()
			{
				SetFeatureFlags();
				if (Cpu2.Identity.Vendor == GARVETRA_DEFINITION.CpuDefinition.Identification.Manufacturer.Intel)
				{
					SetExtendedFlags();
				}
				else if (Cpu2.Identity.Vendor == GARVETRA_DEFINITION.CpuDefinition.Identification.Manufacturer.Amd)
				{
					SetCacheFlags();
				}
			}

			private static void SetFeatureFlags()
			{
				Cpu2.Features.Tsc = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 4 & 1u);
				Cpu2.Features.Msr = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 5 & 1u);
				Cpu2.Features.Mmx = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 23 & 1u);
				Cpu2.Features.Sse = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 25 & 1u);
				Cpu2.Features.Sse2 = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 26 & 1u);
				Cpu2.Features.Sse3 = (byte)(Cpu2.Identity.Registers.Leaf1Ecx & 1u);
				Cpu2.Features.HyperThreading = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 28 & 1u);
			}

			/// <summary>
			/// Leaf 6 is queried only when MaxStandardLeaf reaches it. Otherwise the thermal, turbo
			/// and feedback flags keep their earlier values.
			/// </summary>
			private static void SetExtendedFlags()
			{
				Cpu2.Features.Intel.Acpi = (byte)(Cpu2.Identity.Registers.Leaf1Edx >> 22 & 1u);
				Cpu2.Features.Intel.SpeedStep = (byte)(Cpu2.Identity.Registers.Leaf1Ecx >> 7 & 1u);
				if (Cpu2.Identity.Registers.MaxStandardLeaf >= 6u)
				{
					CpuidResult result = new CpuidResult();
					result.Load(6u);
					Cpu2.Features.Intel.ThermalSensor = (byte)(result.FirstWord & 1u);
					Cpu2.Features.Intel.TurboBoost = (byte)(result.FirstWord >> 1 & 1u);
					Cpu2.Features.Intel.PerformanceFeedback = (byte)(result.ThirdWord & 1u);
				}
			}

			/// <summary>
			/// If 0x80000007 exceeds MaxExtendedLeaf, Load returns false with all words zeroed, so
			/// the thermal-sensor flag reads as 0.
			/// </summary>
			private static void SetCacheFlags()
			{
				CpuidResult result = new CpuidResult();
				result.Load(0x80000007u);
				Cpu2.Features.Amd.ThermalSensor = (byte)(result.FourthWord & 1u);
			}

			/// <summary>
			/// Falls back to estimating the topology when the OS query fails: it assumes one
			/// package, and with hyper-threading it halves the logical count. For example, 8
			/// logical processors give 4 cores, and 1 gives 0, which is then clamped to 1.
			/// </summary>
			private static void UpdateThreadLimits()
			{
				if (!LogicalProcessorApi.TryGetCpuCounts(ref Cpu2.Topology.Packages, ref Cpu2.Topology.Cores))
				{
					Cpu2.Topology.Packages = 1;
					Cpu2.Topology.Cores = Cpu2.ProcessorCount;
					if (Cpu2.Features.HyperThreading == 0)
					{
						Cpu2.Topology.Cores = Cpu2.ProcessorCount;
					}
					else
					{
						Cpu2.Topology.Cores = Cpu2.ProcessorCount / 2;
						if (Cpu2.Topology.Cores < 1)
						{
							Cpu2.Topology.Cores = 1;
						}
					}
				}
			}

			public class CpuidResult
			{
				public uint FirstWord;

				public uint SecondWord;

				public uint ThirdWord;

				public uint FourthWord;

				/// <summary>
				/// Zeroes all four words first, so a rejected or failed query leaves zeros rather
				/// than data from an earlier leaf.
				/// </summary>
				public bool Load(uint leaf)
				{
					FirstWord = 0u;
					SecondWord = 0u;
					ThirdWord = 0u;
					FourthWord = 0u;
					return ReadBuffer(leaf, ref FirstWord, ref SecondWord, ref ThirdWord, ref FourthWord);
				}

				/// <summary>
				/// Leaves with the high bit set are checked against MaxExtendedLeaf and all others
				/// against MaxStandardLeaf. A leaf beyond its limit is refused without calling the
				/// driver. InputBuffer serves as both request and reply, so the 16-byte result
				/// overwrites the command and leaf just written.
				/// </summary>
				public static bool ReadBuffer(uint leaf, ref uint eax, ref uint ebx, ref uint ecx, ref uint edx)
				{
					uint limit;
					if ((leaf & 0x80000000u) == 0u)
					{
						limit = Cpu2.Identity.Registers.MaxStandardLeaf;
					}
					else
					{
						limit = Cpu2.Identity.Registers.MaxExtendedLeaf;
					}
					if (limit < leaf)
					{
						return false;
					}
					Marshal.WriteInt32(NativeMethods.InputBuffer, 0, (int)DeviceHandle.DriverConstants.Command.ReadCpuid);
					Marshal.WriteInt32(NativeMethods.InputBuffer, 4, (int)leaf);
					uint returned = 0u;
					bool ok = NativeMethods.Kernel32.DeviceIoControl(DeviceHandle.Handle, DeviceHandle.ControlCodes.Query, NativeMethods.InputBuffer, 8u, NativeMethods.InputBuffer, 16u, ref returned, IntPtr.Zero);
					if (ok)
					{
						eax = (uint)Marshal.ReadInt32(NativeMethods.InputBuffer, 0);
						ebx = (uint)Marshal.ReadInt32(NativeMethods.InputBuffer, 4);
						ecx = (uint)Marshal.ReadInt32(NativeMethods.InputBuffer, 8);
						edx = (uint)Marshal.ReadInt32(NativeMethods.InputBuffer, 12);
					}
					return ok;
				}
			}

			internal static partial class LogicalProcessorApi
			{
				/// <summary>
				/// This is the Win32 error code for a buffer that is too small, and it is the
				/// expected failure when the size probe below passes a null array.
				/// </summary>
				private const int InsufficientBufferError = 122;

				/// <summary>
				/// Two overloads bind the same export with different struct layouts. The caller
				/// picks the one whose layout fits the process pointer size.
				/// </summary>
				[DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformation", SetLastError = true)]
				private static extern bool GetLogicalProcessorInformation([Out] ProcessorInfoX86[] infos, ref uint infoSize);

				[DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformation", SetLastError = true)]
				private static extern bool GetLogicalProcessorInformation([Out] ProcessorInfoX64[] infos, ref uint infoSize);

				public static bool Is64Bit
				{
					get
					{
						return IntPtr.Size == 8;
					}
				}

				/// <summary>
				/// True only when the OS architecture is Phase.X86 and the process runs with 4-byte
				/// pointers.
				/// </summary>
				public static bool IsSupported
				{
					get
					{
						return OperatingSystemInfo.Architecture == Phase.X86 && !Is64Bit;
					}
				}

				/// <summary>
				/// Calls the API twice: first with a null array to learn the required byte size,
				/// then with an array of requiredSize / entrySize entries. A first call that
				/// succeeds, any error other than 122, or a failed second call each yield null.
				/// Each returned entry is copied into a LogicalProcessorEntry.
				/// </summary>
				private static List<LogicalProcessorEntry> ReadLogicalProcessors()
				{
					uint requiredSize = 0u;
					ProcessorInfoX86[] none = null;
					if (GetLogicalProcessorInformation(none, ref requiredSize))
					{
						return null;
					}
					if (Marshal.GetLastWin32Error() != InsufficientBufferError)
					{
						return null;
					}
					uint entrySize = (uint)Marshal.SizeOf(typeof(ProcessorInfoX86));
					uint count = requiredSize / entrySize;
					ProcessorInfoX86[] infos = new ProcessorInfoX86[count];
					uint bufferSize = count * entrySize;
					if (!GetLogicalProcessorInformation(infos, ref bufferSize))
					{
						return null;
					}
					List<LogicalProcessorEntry> entries = new List<LogicalProcessorEntry>();
					foreach (ProcessorInfoX86 info in infos)
					{
						entries.Add(new LogicalProcessorEntry(info.Relationship, info.Flags, info.ProcessorMask));
					}
					return entries;
				}
			}
		}
	}
}
