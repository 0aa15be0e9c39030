/*
 * Measures CPU clock speed and per-processor load. ClockController gets a frequency in whole MHz
 * in one of two ways: it multiplies the bus clock by a decoded multiplier, or it asks the device
 * driver through DeviceIoControl and may then rescale that result by the current ratio. Both
 * driver queries write their request into the same NativeMethods.InputBuffer and read the reply
 * from the same OutputBuffer. ClockCalculationSetting stores the chosen calculation mode in the
 * settings store, and ClockSource decides whether a clock value is rescaled from per-core ratios.
 * SampleBuffer keeps a 20-slot history of load samples for each processor and refreshes it lazily,
 * at most once after each Reset.
 */
using System;

namespace DORDEREX
{
	public static partial class Hardware
	{
		public partial class ClockController
		{
			/// <summary>
			/// Reads three raw values when voltage control exists and two when it does not, then
			/// decodes each one. In the two-value path, voltage is left as the caller passed it.
			/// The method returns false without touching any output if the read fails.
			/// </summary>
			private static bool TryCalculateRatio( ref double baseRatio, ref double currentRatio, ref double voltage )
			{
				int core = -1;
				if( Hardware.ConfigRoot.Performance.HasVoltageControl )
				{
					uint rawBase = 0, rawCurrent = 0, rawVoltage = 0;
					if( !Hardware.Codecs.Decoder.ReadTriple( core, ref rawBase, ref rawCurrent, ref rawVoltage ) )
					{
						return false;
					}
					baseRatio = Hardware.ConfigRoot.CpuSection.Performance.Multiplier.Decode( rawBase );
					currentRatio = Hardware.ConfigRoot.CpuSection.Performance.Multiplier.Decode( rawCurrent );
					voltage = Hardware.ConfigRoot.CpuSection.Performance.Voltage.Decode( rawVoltage );
					return true;
				}
				uint low = 0, high = 0;
				if( !Hardware.Codecs.Decoder.TryDecode( core, ref low, ref high ) )
				{
					return false;
				}
				baseRatio = Hardware.ConfigRoot.CpuSection.Performance.Multiplier.Decode( low );
				currentRatio = Hardware.ConfigRoot.CpuSection.Performance.Multiplier.Decode( high );
				return true;
			}

			private static void ComputeMultiplier( ref int frequency, ref double baseRatio, ref double currentRatio, ref double voltage )
			{
				// The frequency changes only when the performance config is loaded and
				// TryCommitState succeeds. For example, a BusClock of 100 and a currentRatio of 36
				// give 3600.
				if( Hardware.ConfigRoot.Performance.Loaded && TryCommitState( ref baseRatio, ref currentRatio, ref voltage ) )
				{
					double value = Hardware.ClockController.BusClock * currentRatio;
					frequency = Common.Numeric.RoundToInt( value );
				}
			}

			private static void AdjustCounter( ref int frequency, ref double baseRatio, ref double currentRatio, ref double voltage )
			{
				// When DynamicClock is anything other than 1, the measured frequency is divided by
				// Tolerance and multiplied by currentRatio. When it is 1, the measured value is
				// kept unscaled, but TryCommitState still runs so that the ratio outputs get
				// filled.
				if( Hardware.ConfigRoot.Processor.DynamicClock != 1 )
				{
					QueryTimerInfo( ref frequency );
					if( TryCommitState( ref baseRatio, ref currentRatio, ref voltage ) )
					{
						double value = frequency;
						value /= Tolerance;
						value *= currentRatio;
						frequency = Common.Numeric.RoundToInt( value );
					}
					return;
				}
				QueryTimerInfo( ref frequency );
				TryCommitState( ref baseRatio, ref currentRatio, ref voltage );
			}

			private static void NormalizeCount( ref int frequency, ref double baseRatio, ref double currentRatio, ref double voltage )
			{
				// Has the same structure as AdjustCounter, but takes its base frequency from the
				// counter query instead of the timer query.
				if( Hardware.ConfigRoot.Processor.DynamicClock != 1 )
				{
					QueryCounterInfo( ref frequency );
					if( TryCommitState( ref baseRatio, ref currentRatio, ref voltage ) )
					{
						double value = frequency;
						value /= Tolerance;
						value *= currentRatio;
						frequency = Common.Numeric.RoundToInt( value );
					}
					return;
				}
				QueryCounterInfo( ref frequency );
				TryCommitState( ref baseRatio, ref currentRatio, ref voltage );
			}

			private static void QueryTimerInfo( ref int frequency )
			{
				if( Hardware.Cpu2.DriverInfo.Loaded == 0 )
				{
					return;
				}
				// Sends a 24-byte request made of three 64-bit fields: the function code and two
				// fixed values.
				System.Runtime.InteropServices.Marshal.WriteInt64( NativeMethods.InputBuffer, 0, (int)DeviceHandle.DriverConstants.Function.MeasureTimer );
				System.Runtime.InteropServices.Marshal.WriteInt64( NativeMethods.InputBuffer, 8, 100000000L );
				System.Runtime.InteropServices.Marshal.WriteInt64( NativeMethods.InputBuffer, 16, 4000L );
				uint returned = 0;
				bool succeeded = NativeMethods.Kernel32.DeviceIoControl( DeviceHandle.Handle, DeviceHandle.ControlCodes.Request, NativeMethods.InputBuffer, 24, NativeMethods.OutputBuffer, 64, ref returned, IntPtr.Zero );
				if( !succeeded )
				{
					return;
				}
				long timerFrequency = System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 0 );
				long startTime = System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 8 );
				long endTime = System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 16 );
				ulong startCount = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 32 );
				ulong endCount = (ulong)System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 40 );
				ulong cycles = endCount - startCount;
				long elapsed = endTime - startTime;
				// Any non-positive timestamp or interval leaves frequency unchanged, which also
				// avoids a division by zero.
				if( startTime <= 0 || endTime <= 0 || elapsed <= 0 )
				{
					return;
				}
				// Cycles times timer frequency, divided by elapsed ticks, gives Hz. Dividing by
				// 100000 gives tenths of a MHz, which are then rounded to whole MHz. For example,
				// 3,456,789,000 Hz becomes 34567, the trailing 7 triggers the +10 to make 34577,
				// and the final division gives 3457.
				ulong result = (ulong)( (long)cycles * timerFrequency ) / (ulong)elapsed;
				result /= 100000;
				if( result % 10 >= 5 )
				{
					result += 10;
				}
				result /= 10;
				frequency = (int)result;
			}

			private static void QueryCounterInfo( ref int frequency )
			{
				if( Hardware.Cpu2.DriverInfo.Loaded == 0 )
				{
					return;
				}
				System.Runtime.InteropServices.Marshal.WriteInt32( NativeMethods.InputBuffer, 0, (int)DeviceHandle.DriverConstants.Function.ReadCounters );
				uint returned = 0;
				bool succeeded = NativeMethods.Kernel32.DeviceIoControl( DeviceHandle.Handle, DeviceHandle.ControlCodes.Request, NativeMethods.InputBuffer, 4, NativeMethods.OutputBuffer, 24, ref returned, IntPtr.Zero );
				if( !succeeded )
				{
					return;
				}
				long total = System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 8 );
				long idle = System.Runtime.InteropServices.Marshal.ReadInt64( NativeMethods.OutputBuffer, 16 );
				// Requires that both counters are non-zero and that idle is below total. Otherwise
				// the frequency is kept as it was.
				if( total == 0 || idle == 0 || idle >= total )
				{
					return;
				}
				long value = ( total - idle ) / 100;
				// Only values strictly between 100 and 100000 are accepted. The accepted value is
				// rounded to the nearest 10, so 3456 becomes 3460 and 3454 becomes 3450.
				if( value <= 100 || value >= 100000 )
				{
					return;
				}
				frequency = (int)value;
				int remainder = frequency % 10;
				frequency = frequency - remainder;
				if( remainder >= 5 )
				{
					frequency = frequency + 10;
				}
			}

			/// <summary>
			/// Used as a divisor by the rescaling paths and as the lower threshold in
			/// ClockSource.ComputeElapsed.
			/// </summary>
			private static double Tolerance = 0;
			private static int Iterations = 0;
			private static double CachedRatio = 0;
			private static double dev = 0;
			private static double LastTimestamp = 0;
			private static Ԯ.ݩ PrimarySource = Ԯ.ݩ.Pending;
			private static Ԯ.ݩ SecondarySource = Ԯ.ݩ.Pending;

			public static class ClockCalculationSetting
			{
				private static int value;
				public static NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e Value
				{
					get
					{
						// The setting is held as an int and cast to the enum on each read. Each
						// write goes to the settings store in cached mode.
						return (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e) value;
					}
					set
					{
						ClockCalculationSetting.value = (int) value;
						Application.SettingsStore.WriteInt( "Processor", null, "ClockCalculation", ClockCalculationSetting.value, Application.SettingsStore.WriteMode.Cached );
					}
				}

				public static void Load(  )
				{
					// Valid stored values are 0, 1 or 2 when the performance config is loaded, and
					// 10 or 11 otherwise. Any other value is replaced by the default, 0 or 10
					// respectively, and written back.
					int defaultValue = Hardware.ConfigRoot.Performance.Loaded ? 0 : 10;
					value = Application.SettingsStore.ReadInt( "Processor", null, "ClockCalculation", defaultValue, Application.SettingsStore.ReadMode.Cached );
					if( Hardware.ConfigRoot.Performance.Loaded )
					{
						if( value == 0 || value == 1 || value == 2 )
						{
							return;
						}
					}
					else if( value == 10 || value == 11 )
					{
						return;
					}
					value = defaultValue;
					Application.SettingsStore.WriteInt( "Processor", null, "ClockCalculation", value, Application.SettingsStore.WriteMode.Cached );
				}

				public static void Reload(  )
				{
					Load();
				}

				static ClockCalculationSetting(  )
				{
				}
			}

			public static class ClockSource
			{
				private static Hardware.ClockController.ClockSource.ClockSourceKind currentSource;
				public static Hardware.ClockController.ClockSource.ClockSourceKind Current
				{
					get
					{
						return currentSource;
					}
				}

				public static void Initialize(  )
				{
					// Override is chosen only when driver support is present and enabled, the bus
					// clock is non-zero and the performance config is loaded.
					if( Hardware.Cpu2.DriverInfo.Features.Supported == 1
						&& Hardware.Cpu2.DriverInfo.Features.Enabled == 1
						&& Hardware.ClockController.BusClock != 0
						&& Hardware.ConfigRoot.Performance.Loaded )
					{
						currentSource = ClockSourceKind.Override;
						return;
					}
					currentSource = Hardware.ClockController.ClockSource.ClockSourceKind.Default;
				}

				public static void ComputeElapsed( ref double clock )
				{
					// The clock is left unchanged in Default mode, when it is below Tolerance, or
					// when no core reports a ratio of at least 1.
					if( currentSource == ClockSourceKind.Default )
					{
						return;
					}
					if( clock < Hardware.ClockController.Tolerance )
					{
						return;
					}
					double maxRatio = 0;
					// Cores whose fetch fails are skipped. Only the largest dividend/divisor ratio
					// that is at least 1 is kept.
					for( int core = 0; core < Hardware.Cpu2.ProcessorCount; core++ )
					{
						uint divisor = 0, dividend = 0;
						if( !Hardware.IoControl.TryFetch( ref divisor, ref dividend, core ) )
						{
							continue;
						}
						double ratio = (double) dividend / (double) divisor;
						if( ratio >= 1 && ratio > maxRatio )
						{
							maxRatio = ratio;
						}
					}
					if( maxRatio == 0 )
					{
						return;
					}
					// For example, ClockMhz 3000, maxRatio 1.2 and BusClock 100 give 36, which is
					// then rounded by Common.Numeric.Round.
					double scaled = Hardware.Cpu2.ClockMhz * maxRatio;
					double result = scaled / Hardware.ClockController.BusClock;
					clock = Common.Numeric.Round( result );
				}

				static ClockSource(  )
				{
				}

				public enum ClockSourceKind : byte
				{
					Default = 0,
					Override = 1
				}
			}
		}

		public static partial class SampleBuffer
		{
			private const int InitialCapacity = 20;

			public static bool IsReady
			{
				get
				{
					return isReady;
				}
			}
			public static double[] Samples
			{
				get
				{
					// Each getter triggers Recalculate, so the first read after Reset refreshes
					// the data and later reads return the cached results.
					Recalculate();
					return samples;
				}
			}
			public static double Average
			{
				get
				{
					Recalculate();
					return average;
				}
			}
			public static System.Collections.Generic.List<double[]> Rows
			{
				get
				{
					Recalculate();
					return rows;
				}
			}
			/// <summary>
			/// Setting state back to Ԯ.ݩ.Pending allows exactly one more recalculation.
			/// </summary>
			public static void Reset(  )
			{
				state = Ԯ.ݩ.Pending;
			}
			public static void Initialize( int count )
			{
				capacity = count;
				samples = new double [ capacity ];
				// When the initializer fails, isReady stays false, rows is not built, and
				// Recalculate does nothing.
				isReady = Hardware.SampleBuffer.BufferInitializer.Initialize( capacity );
				if( !isReady )
				{
					return;
				}
				// Builds one 20-slot history row per processor, followed by a one-element row at
				// index capacity that stores the next write position.
				rows = new System.Collections.Generic.List<double []>( 0 );
				for( int i = 0; i < capacity; i++ )
				{
					rows.Add( new double [ InitialCapacity ] );
				}
				rows.Add( new double [ 1 ] );
			}
			private static void Recalculate(  )
			{
				if( !isReady || state != Ԯ.ݩ.Pending )
				{
					return;
				}
				// Marks the state as done before any work, so later getter calls skip
				// recomputation until Reset.
				state = Ԯ.ݩ.Done;
				samples = Hardware.SampleBuffer.BufferInitializer.ComputeLoads();
				average = 0;
				// Writes each sample into its row at the shared position and sums the samples for
				// the average. The position then wraps from 19 back to 0.
				int index = (int) rows[ capacity ][ 0 ];
				for( int i = 0; i < capacity; i++ )
				{
					rows[i][index] = samples[i];
					average += samples[i];
				}
				index++;
				if( index >= InitialCapacity )
				{
					index = 0;
				}
				rows[capacity][0] = index;
				average /= capacity;
				average = System.Math.Round( average, 2 );
				// Written as a negated comparison, so a NaN average is also clamped to 100.
				if( !(average <= 100) )
				{
					average = 100;
				}
			}
			private static bool isReady = false;
			private static double[] samples = null;
			private static double average = 0;
			private static System.Collections.Generic.List<double[]> rows = null;
			private static Ԯ.ݩ state = Ԯ.ݩ.Pending;
			private static int capacity = 0;

			internal static partial class BufferInitializer
			{
				private static int length;
				private static bool succeeded;
				private static double[] values;
				private static ulong[] sampleTicksA;
				private static ulong[] sampleTicksB;
				private static ulong[] deltaTicks;
				private static ulong[] startTicks;
				private static ulong[] endTicks;
				private static ulong[] elapsedTicks;
				private static NativeMethods.ProcessorPerformance.Information[] descriptors;
				private static uint descriptorSize;
				public static bool Initialize( int count )
				{
					// A count below 1 is rejected before any allocation.
					if( count < 1 )
					{
						return false;
					}
					try
					{
						length = count;
						values = new double[ length ];
						descriptors = new NativeMethods.ProcessorPerformance.Information[ length ];
						// Computes the total byte size of the descriptor array: the size of one
						// Information element times the element count.
						descriptorSize = (uint) ( System.Runtime.InteropServices.Marshal.SizeOf( (object) descriptors[ 0 ] ) * length );
						sampleTicksA = new ulong[ length ];
						sampleTicksB = new ulong[ length ];
						deltaTicks = new ulong[ length ];
						startTicks = new ulong[ length ];
						endTicks = new ulong[ length ];
						elapsedTicks = new ulong[ length ];
						// The method's result reflects the first QueryProcessorTimes call, and any
						// exception during allocation or the query counts as failure.
						succeeded = QueryProcessorTimes( ref startTicks, ref endTicks, ref elapsedTicks );
					}
					catch
					{
						succeeded = false;
					}
					return succeeded;
				}
			}
		}
	}
}
