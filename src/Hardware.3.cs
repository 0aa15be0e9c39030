/*
 * Reads register bit fields through DeviceIoControl calls and turns them into temperatures,
 * per-core samples and multiplier and clock values. DeviceControl packs a request into the native
 * buffer NativeMethods.wl, sends it to DeviceHandle.amq, and unpacks the reply from
 * NativeMethods.wm. SensorReader combines the BlockDecoder temperature with per-core samples,
 * which it reads once and caches until Reset is called. Decoder reads one, two or three fields for
 * a processor index. It uses a single-address read when every field shares an address, and it
 * passes each raw value through a Cpu.CodeGenerator override before returning it.
 */
using System;
using System.Runtime.InteropServices;

namespace DORDEREX
{
    public static partial class Hardware
    {
        /// <summary>
        /// Sends register requests to the kernel driver.
        /// </summary>
        private partial class DeviceControl
        {
            // state
            private static bool active = false;
            /// <summary>
            /// Written as a 32-bit integer at offset 4 of every request, so its enum value is what
            /// the other end receives.
            /// </summary>
            private static ControlMode currentMode = ControlMode.Idle;
            /// <summary>
            /// Starts at -1 and is written, cast to int, at offset 8 of every request.
            /// </summary>
            private static Rank deviceHandle = (Rank)(-1);

            // IOCTL codes
            private static readonly uint ioctlReadSettings = 0x8A76A16C;
            private static readonly uint ioctlReadStatus = 0x8A772CAC;
            private static readonly uint ioctlWriteConfig = 0x8A76C8C8;
            private static readonly uint operationCode = 62;

            private static Guid deviceGuid = new Guid(0x50127DC3, 0x0F36, 0x415E, 0xA6, 0xCC, 0x4C, 0xB3, 0xBE, 0x91, 0x0B, 0x65);
            /// <summary>
            /// The numeric values 0 to 3 matter, because ControlDevice sends the mode as a raw
            /// integer.
            /// </summary>
            internal enum ControlMode
            {
                Idle = 0,
                Starting = 1,
                Running = 2,
                Stopping = 3
            }

            /// <summary>
            /// Builds a 36-byte request from the current state and the value, mask, count and
            /// operation, then sends it and decodes the 20-byte reply. The ref outputs are written
            /// only when it returns true, so callers keep their old values on any failure.
            /// </summary>
            private static bool ControlDevice(
                ulong value,
                ulong mask,
                int count,
                uint operation,
                ref ulong result,
                ref int info,
                ref uint status
            )
            {
                // A zero mask or count is rejected before anything is written to the shared buffer
                // or sent to the driver.
                if (mask == 0 || count == 0)
                {
                    return false;
                }

                // The request is nine 32-bit words at offsets 0 to 32, which matches the 36-byte
                // input length passed below.
                Marshal.WriteInt32(NativeMethods.wl, 0, (int)ioctlWriteConfig);
                Marshal.WriteInt32(NativeMethods.wl, 4, (int)currentMode);
                Marshal.WriteInt32(NativeMethods.wl, 8, (int)deviceHandle);
                // Each 64-bit value and mask goes out as two words, the results of
                // DeviceHandle.amw and DeviceHandle.amx, with amw first.
                Marshal.WriteInt32(NativeMethods.wl, 12, (int)DeviceHandle.amw(value));
                Marshal.WriteInt32(NativeMethods.wl, 16, (int)DeviceHandle.amx(value));
                Marshal.WriteInt32(NativeMethods.wl, 20, (int)DeviceHandle.amw(mask));
                Marshal.WriteInt32(NativeMethods.wl, 24, (int)DeviceHandle.amx(mask));
                Marshal.WriteInt32(NativeMethods.wl, 28, count);
                Marshal.WriteInt32(NativeMethods.wl, 32, (int)operation);

                uint bytesReturned = 0;
                // The input and output are the same shared static buffers each time, so the
                // request is written and the reply read within this one call.
                bool ok = NativeMethods.څ.DeviceIoControl(
                    DeviceHandle.amq,
                    DeviceHandle.ControlCodes.aoj,
                    NativeMethods.wl,
                    36u,
                    NativeMethods.wm,
                    20u,
                    ref bytesReturned,
                    IntPtr.Zero);
                if (!ok)
                {
                    return false;
                }

                // The reply's first word is a result code. Any nonzero code is treated as failure,
                // even though the call itself succeeded.
                int code = Marshal.ReadInt32(NativeMethods.wm, 0);
                if (code != 0)
                {
                    return false;
                }
                // A short or oversized reply is rejected before the fields at offsets 4 to 16 are
                // read, so stale buffer contents are never returned.
                if (bytesReturned != 20u)
                {
                    return false;
                }

                // The words at offsets 4 and 8 are recombined by DeviceHandle.ams into the 64-bit
                // result, in the same low-then-high order used when sending.
                uint low = (uint)Marshal.ReadInt32(NativeMethods.wm, 4);
                uint high = (uint)Marshal.ReadInt32(NativeMethods.wm, 8);
                result = DeviceHandle.ams(low, high);
                info = Marshal.ReadInt32(NativeMethods.wm, 12);
                status = (uint)Marshal.ReadInt32(NativeMethods.wm, 16);
                return true;
            }
        }

        public partial class Codecs
        {
            public class SensorReader
            {
                /// <summary>
                /// Acts as a read-once flag. While it holds ݫ, the next BuildSamples call reads the
                /// registers and switches it to ݪ.
                /// </summary>
                private static Ԯ.ݩ currentMode = Ԯ.ݩ.ݫ;
                /// <summary>
                /// Allocated on first use with one slot per core and then reused. Callers receive
                /// this same array, not a copy.
                /// </summary>
                private static double[] samples = null;

                /// <summary>Whether the register values can be read.</summary>
                public static bool IsEnabled
                {
                    get
                    {
                        // Both the register values and IoControl.ی must be true. If either is
                        // false, TryLoad and BuildSamples skip the register read.
                        if (ConfigRoot.Msr.MsrValues.Loaded && IoControl.ی) return true;
                        return false;
                    }
                }

                /// <summary>Whether the temperature source is active.</summary>
                public static bool IsAvailable
                {
                    get { return Interop.BlockDecoder.IsActive; }
                }

                /// <summary>
                /// Reads the temperature and the samples where available; otherwise returns defaults.
                /// </summary>
                public static bool TryLoad(ref bool hasTemperature, ref double temperature, ref bool hasSamples, ref double[] values)
                {
                    // Fills each output pair independently, so a caller can get a temperature
                    // without samples or the reverse. It returns true if at least one was
                    // obtained.
                    bool result = false;
                    try
                    {
                        if (Interop.BlockDecoder.IsActive)
                        {
                            hasTemperature = true;
                            temperature = Interop.BlockDecoder.CurrentTemperature;
                        }
                        else
                        {
                            hasTemperature = false;
                            // -100.0 is the value reported when no temperature is available, with
                            // hasTemperature set to false alongside it.
                            temperature = -100.0;
                        }

                        if (IsEnabled)
                        {
                            hasSamples = true;
                            values = BuildSamples();
                        }
                        else
                        {
                            hasSamples = false;
                            values = null;
                        }

                        // For example, an inactive BlockDecoder with enabled registers still gives
                        // true, because the samples are present.
                        result = hasTemperature || hasSamples;
                    }
                    catch
                    {
                        // Any exception gives false. Outputs already assigned before the throw
                        // keep their new values.
                        result = false;
                    }

                    return result;
                }

                /// <summary>Resets the sampling state.</summary>
                public static void Reset()
                {
                    // Only clears the read-once flag. The cached array keeps its old values until
                    // the next BuildSamples call overwrites them.
                    currentMode = Ԯ.ݩ.ݫ;
                }

                /// <summary>Returns the highest sample value (0 when none are available).</summary>
                public static double Peak()
                {
                    var values = BuildSamples();
                    if (values == null) return 0.0;
                    {
                        int i = 0;
                        // Because the peak starts at 0.0, the result is never below zero, even
                        // when every sample is negative.
                        double peak = 0.0;
                        for (; i < values.Length; i += 1)
                        {
                            if (peak < values[i]) peak = values[i];
                        }
                        return peak;
                    }
                }

                // ---- core reader ----
                private static double[] BuildSamples()
                {
                    // The array length comes from the core count, not the processor count, so one
                    // slot holds one sampled processor per core.
                    if (samples == null)
                    {
                        samples = new double[Cpu2.Topology.Cores];
                    }

                    // Outside the ݫ mode this skips the read and returns the previously filled
                    // array unchanged.
                    if (currentMode == Ԯ.ݩ.ݫ)
                    {
                        currentMode = Ԯ.ݩ.ݪ;

                        int index = 0;
                        // Spreads the reads across processors. For example, 8 processors and 4
                        // cores give step 2, so processors 0, 2, 4 and 6 fill slots 0 to 3. With
                        // fewer processors than cores, step is forced to 1.
                        int step = Cpu2.ProcessorCount / Cpu2.Topology.Cores;
                        if (step < 1)
                        {
                            step = 1;
                        }

                        // index grows once per pass, so the loop also stops when every slot is
                        // filled (5 processors over 2 slots give step 2 and three cores).
                        for (int core = 0; core < Cpu2.ProcessorCount && index < samples.Length; core += step)
                        {
                            // The temperature field is extracted for the processor number in core,
                            // not for the slot index, then converted by OverrideStep.
                            samples[index] = (double)
                                Cpu.CodeGenerator.OverrideStep(
                                    IoControl.ExtractBits(
                                        ConfigRoot.Msr.MsrValues.TemperatureRegister,
                                        ConfigRoot.Msr.MsrValues.TemperatureLowBit,
                                        ConfigRoot.Msr.MsrValues.TemperatureHighBit,
                                        ConfigRoot.Msr.MsrValues.TemperatureField,
                                        core
                                    )
                                );
                            index++;
                        }
                    }

                    return samples;
                }
            }

            public partial class Decoder
            {
                public static bool ReadPair(int index, ref uint multiplier, ref uint clock)
                {
                    // An out-of-range index or missing configuration zeroes both outputs before
                    // returning false, so callers never see stale values.
                    if (!ConfigRoot.Performance.Loaded || !IoControl.ی || index >= Cpu2.ProcessorCount)
                    {
                        multiplier = 0;
                        clock = 0;
                        return false;
                    }

                    int[] offsets =
                    {
                        ConfigRoot.Performance.Msr.Status.MultiplierLowBit,
                        ConfigRoot.Performance.Msr.Status.VoltageLowBit
                    };
                    int[] widths =
                    {
                        ConfigRoot.Performance.Msr.Status.MultiplierHighBit,
                        ConfigRoot.Performance.Msr.Status.VoltageHighBit
                    };
                    NHC_DEFINITION.Core.FieldKind[] kinds =
                    {
                        ConfigRoot.Performance.Msr.Status.MultiplierField,
                        ConfigRoot.Performance.Msr.Status.VoltageField
                    };

                    uint[] values;
                    // When both fields live at one address, a single-address read extracts both.
                    // Otherwise each field is read from its own address, in the same order as the
                    // arrays.
                    if (ConfigRoot.Performance.Msr.Status.MultiplierAddress == ConfigRoot.Performance.Msr.Status.VoltageAddress)
                    {
                        values = IoControl.ExtractBitsScalar(
                            ConfigRoot.Performance.Msr.Status.MultiplierAddress,
                            offsets, widths, kinds, index);
                    }
                    else
                    {
                        uint[] registers =
                        {
                            ConfigRoot.Performance.Msr.Status.MultiplierAddress,
                            ConfigRoot.Performance.Msr.Status.VoltageAddress
                        };
                        values = IoControl.ExtractBitsVector(registers, offsets, widths, kinds, index);
                    }

                    // The result order follows the arrays: slot 0 is the multiplier field, and
                    // slot 1 is the voltage field, converted with OverrideDynamicClock.
                    multiplier = Cpu.CodeGenerator.OverrideMultiplier(values[0]);
                    clock = Cpu.CodeGenerator.OverrideDynamicClock(values[1]);
                    return true;
                }

                public static bool ReadTriple(int index, ref uint first, ref uint second, ref uint clock)
                {
                    if (!ConfigRoot.Performance.Loaded || !IoControl.ی || index >= Cpu2.ProcessorCount)
                    {
                        first = 0;
                        second = 0;
                        clock = 0;
                        return false;
                    }

                    int[] offsets =
                    {
                        ConfigRoot.Performance.Msr.Control.MultiplierLowBit,
                        ConfigRoot.Performance.Msr.Status.MultiplierLowBit,
                        ConfigRoot.Performance.Msr.Status.VoltageLowBit
                    };
                    int[] widths =
                    {
                        ConfigRoot.Performance.Msr.Control.MultiplierHighBit,
                        ConfigRoot.Performance.Msr.Status.MultiplierHighBit,
                        ConfigRoot.Performance.Msr.Status.VoltageHighBit
                    };
                    NHC_DEFINITION.Core.FieldKind[] kinds =
                    {
                        ConfigRoot.Performance.Msr.Control.MultiplierField,
                        ConfigRoot.Performance.Msr.Status.MultiplierField,
                        ConfigRoot.Performance.Msr.Status.VoltageField
                    };

                    uint[] values;
                    // The single-address path needs all three addresses equal. If only two match,
                    // the per-field path is used.
                    if (ConfigRoot.Performance.Msr.Control.MultiplierAddress == ConfigRoot.Performance.Msr.Status.MultiplierAddress
                        && ConfigRoot.Performance.Msr.Status.MultiplierAddress == ConfigRoot.Performance.Msr.Status.VoltageAddress)
                    {
                        values = IoControl.ExtractBitsScalar(
                            ConfigRoot.Performance.Msr.Control.MultiplierAddress,
                            offsets, widths, kinds, index);
                    }
                    else
                    {
                        uint[] registers =
                        {
                            ConfigRoot.Performance.Msr.Control.MultiplierAddress,
                            ConfigRoot.Performance.Msr.Status.MultiplierAddress,
                            ConfigRoot.Performance.Msr.Status.VoltageAddress
                        };
                        values = IoControl.ExtractBitsVector(registers, offsets, widths, kinds, index);
                    }

                    // The control and status multipliers both go through OverrideMultiplier, and
                    // the third slot goes through OverrideDynamicClock.
                    first = Cpu.CodeGenerator.OverrideMultiplier(values[0]);
                    second = Cpu.CodeGenerator.OverrideMultiplier(values[1]);
                    clock = Cpu.CodeGenerator.OverrideDynamicClock(values[2]);
                    return true;
                }

                public static bool ReadSingle(int index, ref uint value)
                {
                    // Reads only the status multiplier field. When any condition fails, value is
                    // set to 0 and false is returned.
                    if (ConfigRoot.Performance.Loaded && IoControl.ی && index < Cpu2.ProcessorCount)
                    {
                        value = Cpu.CodeGenerator.OverrideMultiplier(
                            IoControl.ExtractBits(
                                ConfigRoot.Performance.Msr.Status.MultiplierAddress,
                                ConfigRoot.Performance.Msr.Status.MultiplierLowBit,
                                ConfigRoot.Performance.Msr.Status.MultiplierHighBit,
                                ConfigRoot.Performance.Msr.Status.MultiplierField,
                                index));
                        return true;
                    }

                    value = 0;
                    return false;
                }
            }
        }
    }
}
