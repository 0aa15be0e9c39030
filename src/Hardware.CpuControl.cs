using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using NHC_DEFINITION;

namespace DORDEREX
{
    public static partial class Hardware
    {
        private partial class DeviceControl
        {
            /// <summary>
            /// Writes the active P-state list to the driver, one entry a request: value is the entry's
            /// control word, mask the control fields, count the list length and operation the entry's
            /// index. The driver applies the first entry while control runs.
            /// </summary>
            public static bool CollectDevices()
            {
                NHC_DEFINITION.Core.RegisterPair control = ConfigRoot.Performance.Msr.Control;
                ulong mask = Cpu.CpuPerformanceControl.BuildBitMask(control.MultiplierHighBit - control.MultiplierLowBit + 1) << control.MultiplierLowBit;
                if (ConfigRoot.Performance.HasVoltageControl)
                    mask |= Cpu.CpuPerformanceControl.BuildBitMask(control.VoltageHighBit - control.VoltageLowBit + 1) << control.VoltageLowBit;
                int count = (int)Settings.Active.Count;
                for (int index = 0; index < count; index++)
                {
                    ulong result = 0;
                    int info = 0;
                    uint status = 0;
                    if (!ControlDevice(Settings.Active.Entries[index].ControlValue, mask, count, (uint)index, ref result, ref info, ref status))
                        return false;
                }
                active = count > 0;
                return active;
            }

            /// <summary>
            /// Starts P-state control with the active list.
            /// </summary>
            public static bool TryStart()
            {
                currentMode = ControlMode.Running;
                if (CollectDevices())
                    return true;
                currentMode = ControlMode.Idle;
                return false;
            }
        }

        public partial class Cpu
        {
            /// <summary>
            /// Starts P-state control once the table is loaded.
            /// </summary>
            public static void Start()
            {
                if (ConfigRoot.IsLoaded && ConfigRoot.Processor.StatesLoaded)
                    DeviceControl.TryStart();
            }

            public static partial class CpuControlLoader
            {
                /// <summary>
                /// The CPU description file is cpu\LibraryName.xml; the plug-in is built beside it.
                /// </summary>
                public const string LibraryName = "processor";
                private static readonly string[] ProcessorKeys = { "vendor", "family", "model", "class" };

                /// <summary>
                /// Finds this processor in the CPU description, takes its profile and class, and reads
                /// the class's settings and plug-in.
                /// </summary>
                public static bool Load()
                {
                    Utilities.XmlTools.XmlConfigReader reader = new Utilities.XmlTools.XmlConfigReader();
                    string directory = Host.Label + "cpu";
                    if (!reader.Open(directory + "\\" + LibraryName + ".xml", "cpu"))
                    {
                        Language.Notice.Show(Language.GetString("ERROR_CPU_PERFORMANCE_CONTROL_XML") + "\r\n" + directory + "\\" + LibraryName + ".xml", Language.Notice.NoticeKind.Error);
                        return false;
                    }
                    bool loaded = false;
                    XmlNode[] processors = reader.GetNodes("", "processor");
                    for (int index = 0; processors != null && index < processors.Length; index++)
                    {
                        string[] keys = reader.ReadAttributes(processors[index], ProcessorKeys);
                        if (keys[0] != Cpu2.Identity.VendorName || Utilities.Conversions.Number.ToUInt32(keys[1]) != Cpu2.Identity.Family || Utilities.Conversions.Number.ToUInt32(keys[2]) != Cpu2.Identity.Model || keys[3] == null)
                            continue;
                        string[] profile = reader.ReadAttributes(processors[index], CpuFieldNames);
                        Core.ProcessorInfo info = ConfigRoot.CpuProfile;
                        info.Name = profile[0];
                        info.CodeName = profile[1];
                        info.Bus = profile[2];
                        info.DynamicClock = Utilities.Conversions.Number.ToInt32(profile[3]);
                        info.MaximumClock = profile[4];
                        info.Stepping = profile[5];
                        info.Architecture = profile[6];
                        info.Cache = profile[7];
                        info.maximum_temperature = profile[8];
                        info.Power = profile[9];
                        info.Image = profile[10];
                        info.Text = profile[11];
                        ConfigRoot.CpuClass.Name = keys[3];
                        loaded = LoadPerformanceDll(reader, directory, LibraryName, processors[index]);
                        break;
                    }
                    reader.Close();
                    return loaded;
                }
            }

            public static partial class CpuPerformanceControl
            {
                /// <summary>
                /// Detects the multiplier and voltage bounds, validates the ranges and builds the P-state
                /// table from the ACPI performance states, then reads the saved table back.
                /// </summary>
                public static bool Load()
                {
                    if (!ConfigRoot.Performance.Loaded)
                        return true;
                    NHC_DEFINITION.Core.BoundsRegisters bounds = ConfigRoot.Performance.Msr.Bounds;
                    NHC_DEFINITION.Core.DetectedIds detected = ConfigRoot.CpuSection.Detected;
                    NHC_DEFINITION.Core.MsrLimits limits = ConfigRoot.Performance.Msr.Limits;
                    uint minimum = CodeGenerator.OverrideTemperature(ReadField(bounds.MinMultiplierAddress, bounds.MinMultiplierLowBit, bounds.MinMultiplierHighBit - bounds.MinMultiplierLowBit + 1, bounds.MinMultiplierField));
                    uint maximum = CodeGenerator.OverridePower(ReadField(bounds.MaxMultiplierAddress, bounds.MaxMultiplierLowBit, bounds.MaxMultiplierHighBit - bounds.MaxMultiplierLowBit + 1, bounds.MaxMultiplierField));
                    Restrict(ref minimum, ref maximum, limits.MultiplierLow, limits.MultiplierHigh);
                    bool rising = ConfigRoot.CpuSection.Performance.Multiplier.FirstId <= ConfigRoot.CpuSection.Performance.Multiplier.LastId;
                    detected.MultiplierFirstId = rising ? minimum : maximum;
                    detected.MultiplierLastId = rising ? maximum : minimum;
                    if (ConfigRoot.Performance.HasVoltageControl)
                    {
                        uint lowest = CodeGenerator.OverrideBusSpeed(ReadField(bounds.MinVoltageAddress, bounds.MinVoltageLowBit, bounds.MinVoltageHighBit - bounds.MinVoltageLowBit + 1, bounds.MinVoltageField));
                        uint highest = CodeGenerator.OverrideCacheSize(ReadField(bounds.MaxVoltageAddress, bounds.MaxVoltageLowBit, bounds.MaxVoltageHighBit - bounds.MaxVoltageLowBit + 1, bounds.MaxVoltageField));
                        Restrict(ref lowest, ref highest, limits.VoltageLow, limits.VoltageHigh);
                        rising = ConfigRoot.CpuSection.Performance.Voltage.FirstId <= ConfigRoot.CpuSection.Performance.Voltage.LastId;
                        detected.VoltageFirstId = rising ? lowest : highest;
                        detected.VoltageLastId = rising ? highest : lowest;
                        ConfigRoot.Limits.MaximumVoltage = highest;
                    }
                    if (!LoadProfile())
                        return false;
                    ConfigRoot.Limits.MaximumMultiplier = maximum;
                    ConfigRoot.Limits.DefaultState = maximum;

                    BuildTable(minimum, maximum);
                    ConfigRoot.Processor.StatesLoaded = ConfigRoot.Processor.Performance.Table.Entries.Count > 0;
                    if (ConfigRoot.Processor.StatesLoaded)
                    {
                        bool changed = false;
                        ApplyPstateSettings(ref changed);
                        RebuildPstateList();
                        if (changed)
                            DeviceControl.CollectDevices();
                    }
                    return true;
                }

                public static void Unload()
                {
                    ConfigRoot.Processor.StatesLoaded = false;
                    ConfigRoot.Processor.Performance.Table.Entries.Clear();
                }

                /// <summary>
                /// Narrows a detected id range to the restricted one of the description, when it has one.
                /// </summary>
                private static void Restrict(ref uint minimum, ref uint maximum, ulong low, ulong high)
                {
                    if (high == 0)
                        return;
                    minimum = (uint)Math.Min(Math.Max(minimum, low), high);
                    maximum = (uint)Math.Max(Math.Min(maximum, high), low);
                }

                /// <summary>
                /// One row per multiplier id from the highest to the lowest, as the ACPI states are
                /// ordered. A row whose multiplier is one of the ACPI states is enabled by default with
                /// that state's voltage; the others take the voltage of the next higher state. Power is
                /// interpolated from the two nearest states.
                /// </summary>
                private static void BuildTable(uint minimum, uint maximum)
                {
                    List<DeviceDefinition.DefinitionEntry> states = Settings.Definition.States;
                    List<Core.TableRow> rows = ConfigRoot.Processor.Performance.Table.Entries;
                    rows.Clear();
                    if (states.Count == 0)
                        return;
                    NHC_DEFINITION.Core.RegisterPair control = ConfigRoot.Performance.Msr.Control;
                    uint[] multipliers = new uint[states.Count];
                    uint[] voltages = new uint[states.Count];
                    for (int index = 0; index < states.Count; index++)
                    {
                        multipliers[index] = CodeGenerator.OverrideMultiplier(ExtractBits(states[index].ControlValue, control.MultiplierLowBit, control.MultiplierHighBit - control.MultiplierLowBit + 1));
                        voltages[index] = CodeGenerator.OverrideDynamicClock(ExtractBits(states[index].ControlValue, control.VoltageLowBit, control.VoltageHighBit - control.VoltageLowBit + 1));
                    }
                    double clockPerRatio = states[0].SortOrder / ConfigRoot.Processor.Conversions.Multiplier.ToValue(multipliers[0]);
                    uint stepId = (uint)Math.Abs(ConfigRoot.CpuSection.Performance.Multiplier.StepId);
                    for (long id = maximum; id >= minimum; id -= stepId)
                    {
                        uint multiplierId = (uint)id;
                        if (ConfigRoot.Performance.Filter.Multiplier.Excluded.Contains((int)multiplierId))
                            continue;
                        int nearest = 0, next = 0, higher = -1;
                        for (int index = 0; index < states.Count; index++)
                        {
                            if (Distance(multipliers[index], multiplierId) < Distance(multipliers[nearest], multiplierId))
                                nearest = index;
                            if (multipliers[index] >= multiplierId && (higher < 0 || multipliers[index] < multipliers[higher]))
                                higher = index;
                        }
                        next = nearest;
                        for (int index = 0; index < states.Count; index++)
                            if (index != nearest && (next == nearest || Distance(multipliers[index], multiplierId) < Distance(multipliers[next], multiplierId)))
                                next = index;
                        Core.TableRow row = new Core.TableRow();
                        row.MultiplierId = multiplierId;
                        row.SortOrder = (uint)Math.Round(clockPerRatio * ConfigRoot.Processor.Conversions.Multiplier.ToValue(multiplierId));
                        row.DefaultEnabled = multipliers[nearest] == multiplierId ? 1u : 0u;
                        row.DefaultVoltageId = voltages[higher < 0 ? nearest : higher];
                        row.BasePower = CalculatePstateFrequency(multiplierId, nearest, next);
                        row.Enabled = row.DefaultEnabled;
                        row.VoltageId = row.DefaultVoltageId;
                        row.Power = row.BasePower;
                        rows.Add(row);
                    }
                }

                private static uint Distance(uint a, uint b)
                {
                    return a > b ? a - b : b - a;
                }

                /// <summary>
                /// The value range as the description gives it and as it is used after narrowing, for
                /// example "8 - 26 / 1" or "12 - 26 / 1 (8 - 26)".
                /// </summary>
                private static string FormatNumber(double configuredFirst, double configuredLast, double step, double first, double last)
                {
                    string text = Ԯ.Conversions.Number.ToText(first) + " - " + Ԯ.Conversions.Number.ToText(last) + " / " + Ԯ.Conversions.Number.ToText(Math.Abs(step));
                    if (first != configuredFirst || last != configuredLast)
                        text += " (" + Ԯ.Conversions.Number.ToText(configuredFirst) + " - " + Ԯ.Conversions.Number.ToText(configuredLast) + ")";
                    return text;
                }

                /// <summary>
                /// Where in the CPU description a decode entry lives, e.g. "Multiplier.stepId" gives
                /// " -> class/NAME/PerformanceControl/Decode/Multiplier@stepId".
                /// </summary>
                private static string BuildDecodeUrl(string key)
                {
                    return " -> class/" + ConfigRoot.CpuClass.Name + "/PerformanceControl/Decode/" + key.Replace(".", "@");
                }
            }

            public static partial class CodeGenerator
            {
                private enum PerformanceMode
                {
                    Text,
                    Number,
                    Flag
                }

                /// <summary>
                /// The plug-in's CPUID.Read: size bits from bit pos of register (EAX..EDX) of leaf function.
                /// </summary>
                public static uint ReadCpuid(uint function, uint register, ushort size, ushort pos)
                {
                    uint[] words = new uint[4];
                    CpuProbe.CpuidResult.ReadBuffer(function, ref words[0], ref words[1], ref words[2], ref words[3]);
                    return (uint)CpuPerformanceControl.BuildBitMask(size) & (uint)((ulong)words[register & 3] >> pos);
                }

                /// <summary>
                /// The plug-in's MSR.Read: size bits from bit pos of the EAX (low) or EDX (high) half.
                /// </summary>
                public static uint ReadMsr(uint address, uint register, ushort size, ushort pos)
                {
                    uint low = 0, high = 0;
                    DriverDeviceState.Io.TryRead(address, ref low, ref high, NativeMethods.DefaultProcessor);
                    return (uint)CpuPerformanceControl.BuildBitMask(size) & (uint)((ulong)(register == CPU_EDX ? high : low) >> pos);
                }

                /// <summary>
                /// The plug-in's MSR.Write: puts value into size bits from bit pos of one half, keeping
                /// the other bits.
                /// </summary>
                public static void WriteMsr(uint address, uint register, ushort size, ushort pos, uint value)
                {
                    uint low = 0, high = 0;
                    DriverDeviceState.Io.TryRead(address, ref low, ref high, NativeMethods.DefaultProcessor);
                    uint mask = (uint)(CpuPerformanceControl.BuildBitMask(size) << pos);
                    if (register == CPU_EDX)
                        high = (high & ~mask) | ((value << pos) & mask);
                    else
                        low = (low & ~mask) | ((value << pos) & mask);
                    IoControl.TryRunFromArray(new uint[] { address, low, high });
                }

                private const uint CPU_EDX = 3;
            }

            /// <summary>
            /// Vets a built plug-in before anything in it runs, then hands it the host methods.
            /// </summary>
            public static class AssemblyCompiler
            {
                /// <summary>
                /// The plug-in may reference the core library only and must hold the CPU class; its
                /// init receives CPUID.Read, MSR.Read and MSR.Write, in that order.
                /// </summary>
                public static bool Verify(Assembly assembly)
                {
                    foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                        if (reference.Name != "mscorlib")
                            return false;
                    Type cpu = assembly.GetType("DORDEREX.CPU");
                    MethodInfo init = cpu == null ? null : cpu.GetMethod("init");
                    if (init == null)
                        return false;
                    Type host = typeof(CodeGenerator);
                    MethodInfo[] methods = { host.GetMethod("ReadCpuid"), host.GetMethod("ReadMsr"), host.GetMethod("WriteMsr") };
                    return (bool)init.Invoke(null, new object[] { methods });
                }
            }

            public static partial class PreProcessor
            {
                private static string ErrorMessage;
                private static readonly string[] ReservedWords = { "unsafe", "fixed", "stackalloc", "extern", "using", "namespace", "struct", "interface", "delegate", "event", "operator", "goto", "lock", "typeof", "sizeof", "volatile", "dynamic", "__arglist", "__makeref", "__reftype", "__refvalue" };
                private static readonly string[] ForbiddenNamespaces = { "global", "Microsoft", "Mono" };
                private static readonly string[] AllowedSystemMembers = { "Math", "Convert", "String", "Byte", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64", "Single", "Double", "Decimal", "Boolean", "Char", "BitConverter" };

                /// <summary>
                /// False, with the error set, when the code uses a reserved word.
                /// </summary>
                private static bool ContainsReservedWord(string line)
                {
                    foreach (string word in ReservedWords)
                        if (Regex.IsMatch(line, @"(?<![\w@])" + word + @"(?!\w)"))
                        {
                            ErrorMessage = FormatKeywordError(word);
                            return false;
                        }
                    return true;
                }

                /// <summary>
                /// False, with the error set, when the code names a namespace outside the plug-in.
                /// </summary>
                private static bool HasForbiddenPrefix(string line)
                {
                    foreach (string name in ForbiddenNamespaces)
                        if (Regex.IsMatch(line, @"(?<![\w.])" + name + @"\s*(\.|::)"))
                        {
                            ErrorMessage = FormatNamespaceError(name);
                            return false;
                        }
                    return true;
                }

                /// <summary>
                /// False, with the error set, when the code uses a System member other than the plain
                /// value types, Math and Convert.
                /// </summary>
                private static bool UsesSystemType(string line)
                {
                    foreach (Match match in Regex.Matches(line, @"(?<![\w.])System\s*\.\s*(\w+)"))
                        if (Array.IndexOf(AllowedSystemMembers, match.Groups[1].Value) < 0)
                        {
                            ErrorMessage = FormatSystemMemberError(match.Groups[1].Value);
                            return false;
                        }
                    return true;
                }
            }
        }
    }
}
