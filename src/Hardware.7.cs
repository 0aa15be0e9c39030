/*
 * Edits a shared table of CPU performance states and keeps the active device settings in step with
 * it. ValidateState and ValidateStateList write each incoming core state into a table entry and
 * recompute its voltage. They then rebuild the p-state list, call DeviceControl.CollectDevices,
 * and save the changed entries only if that call succeeds. CommitState leaves the table alone and
 * replaces the active settings with one entry built from a single state, while SyncStates restores
 * every entry to its defaults and reloads the saved settings. Bit helpers pack and extract
 * register fields, and DeviceCache loads firmware tables in stages whose outcome IsLoaded reports.
 */
using System;
using System.Collections.Generic;

namespace DORDEREX
{
    public static partial class Hardware
    {
        public partial class Cpu
        {
            public static partial class CpuPerformanceControl
            {
                /// <summary>
                /// A null state returns false, and any non-null object that is not a CoreState
                /// makes the explicit cast throw. An out-of-range index returns false before
                /// anything is changed. After the table entry is written, it stays changed even if
                /// CollectDevices later returns false; only the saving step is skipped.
                /// </summary>
                public static bool ValidateState(object state)
                {
                    int index;

                    uint enabled;

                    uint voltageId;

                    bool valid;

                    if (state != null)
                    {
                        NHC_DEFINITION.Definitions.PowerStates.CoreState coreState = (NHC_DEFINITION.Definitions.PowerStates.CoreState)state;

                        index = coreState.Index;

                        enabled = coreState.Enabled;

                        voltageId = coreState.VoltageId;
                    }
                    else
                    {
                        return false;
                    }

                    // With four entries, an index of -1 or 4 is rejected and 0 through 3 are
                    // accepted.
                    if (index < 0 || index >= ConfigRoot.Processor.Performance.Table.Entries.Count)
                    {
                        return false;
                    }

                    ConfigRoot.Processor.Performance.Table.Entries[index].Enabled = enabled;

                    ConfigRoot.Processor.Performance.Table.Entries[index].VoltageId = voltageId;

                    // The voltage is derived from the VoltageId just stored, so this line must
                    // follow the assignment above it.
                    ConfigRoot.Processor.Performance.Table.Entries[index].Voltage = ScaleVoltageByRatio(ConfigRoot.Processor.Performance.Table.Entries[index].VoltageId, ConfigRoot.Processor.Performance.Table.Entries[index].DefaultVoltageId, ConfigRoot.Processor.Performance.Table.Entries[index].DefaultVoltage);

                    // The rebuild runs after the entry is updated so the list reflects the new
                    // Enabled and VoltageId values.
                    RebuildPstateList();

                    valid = DeviceControl.CollectDevices();

                    // Only the edited entry is saved, and only after device collection has
                    // succeeded.
                    if (valid)
                    {
                        SendPerformanceTable(index);
                    }

                    return valid;
                }

                /// <summary>
                /// Index must already be a valid table index, because no range check is made before
                /// RebuildStateList reads the entry. The table itself is not updated; the state's
                /// VoltageId affects only the single active entry.
                /// </summary>
                public static bool CommitState(object state)
                {
                    bool committed;

                    if (state != null)
                    {
                        NHC_DEFINITION.Definitions.PowerStates.CoreState coreState = (NHC_DEFINITION.Definitions.PowerStates.CoreState)state;

                        RebuildStateList(coreState.Index, coreState.VoltageId);
                    }
                    else
                    {
                        return false;
                    }

                    committed = DeviceControl.CollectDevices();

                    return committed;
                }

                /// <summary>
                /// Replaces the active settings with exactly one entry. The entry takes its clock
                /// and multiplier from the table entry at index, and its voltage from the voltageId
                /// passed in rather than from the stored one.
                /// </summary>
                private static void RebuildStateList(int index, uint voltageId)
                {
                    uint clockId = ConfigRoot.Processor.Performance.Table.Entries[index].ClockId;

                    uint voltage = ScaleVoltageByRatio(voltageId, ConfigRoot.Processor.Performance.Table.Entries[index].DefaultVoltageId, ConfigRoot.Processor.Performance.Table.Entries[index].DefaultVoltage);

                    uint multiplierId = ConfigRoot.Processor.Performance.Table.Entries[index].MultiplierId;

                    Settings.Active.Entries.Clear();

                    // Count is kept by hand next to Entries, so it is zeroed together with the
                    // Clear call and set to 1 after the Add.
                    Settings.Active.Count = 0;

                    var item = new NHC_DEFINITION.DeviceDefinition.DefinitionEntry();

                    item.ClockId = clockId;

                    item.Power = voltage;

                    // With voltage control, the control and status words each combine two shifted
                    // fields using each register's own shift amounts. For example, values 5 and 3
                    // with shifts 8 and 0 give (5 << 8) | 3 = 0x503.
                    if (ConfigRoot.Processor.VoltageControlSupported)
                    {
                        item.ControlValue = ShiftAndCombine((ulong)Cpu.CodeGenerator.OverrideVoltage(multiplierId), ConfigRoot.Processor.RegisterLayout.Control.MultiplierShift, (ulong)Cpu.CodeGenerator.OverrideMaximumClock(voltageId), ConfigRoot.Processor.RegisterLayout.Control.VoltageShift);

                        item.StatusValue = ShiftAndCombine((ulong)Cpu.CodeGenerator.OverrideVoltage(multiplierId), ConfigRoot.Processor.RegisterLayout.Status.MultiplierShift, (ulong)Cpu.CodeGenerator.OverrideMaximumClock(voltageId), ConfigRoot.Processor.RegisterLayout.Status.VoltageShift);
                    }
                    else
                    {
                        item.ControlValue = ShiftValue((ulong)Cpu.CodeGenerator.OverrideVoltage(multiplierId), ConfigRoot.Processor.RegisterLayout.Control.MultiplierShift);

                        item.StatusValue = ShiftValue((ulong)Cpu.CodeGenerator.OverrideVoltage(multiplierId), ConfigRoot.Processor.RegisterLayout.Status.MultiplierShift);
                    }

                    // Both highest values are read from ControlValue, so they must be computed
                    // after it is set.
                    item.HighestRatio = GetHighestPstateRatio(item.ControlValue);

                    item.HighestVoltage = GetHighestPstateVoltage(item.ControlValue);

                    Settings.Active.Entries.Add(item);

                    Settings.Active.Count = 1;
                }

                /// <summary>
                /// Returns false when states is null, the table has not been loaded, or the list
                /// has no States. Each state's Index must be a valid table index, because no range
                /// check is made. When an index appears twice, the later state wins in the table
                /// and that entry is saved once per occurrence. An empty list changes nothing but
                /// still rebuilds and collects devices.
                /// </summary>
                public static bool ValidateStateList(object states)
                {
                    NHC_DEFINITION.Definitions.PowerStates.StateList list;

                    bool valid;

                    if (states == null)
                    {
                        return false;
                    }

                    if (!ConfigRoot.Processor.StatesLoaded)
                    {
                        return false;
                    }

                    list = (NHC_DEFINITION.Definitions.PowerStates.StateList)states;

                    if (list == null || list.States == null)
                    {
                        return false;
                    }

                    // All table writes finish before the single rebuild and collection, so the
                    // devices see the whole batch at once.
                    for (int i = 0; i < list.States.Count; i++)
                    {
                        int index = list.States[i].Index;

                        ConfigRoot.Processor.Performance.Table.Entries[index].Enabled = list.States[i].Enabled;

                        ConfigRoot.Processor.Performance.Table.Entries[index].VoltageId = list.States[i].VoltageId;

                        ConfigRoot.Processor.Performance.Table.Entries[index].Voltage = ScaleVoltageByRatio(ConfigRoot.Processor.Performance.Table.Entries[index].VoltageId, ConfigRoot.Processor.Performance.Table.Entries[index].DefaultVoltageId, ConfigRoot.Processor.Performance.Table.Entries[index].DefaultVoltage);
                    }

                    RebuildPstateList();

                    valid = DeviceControl.CollectDevices();

                    if (valid)
                    {
                        // Saving happens only after collection succeeds, one write per listed
                        // state.
                        for (int i = 0; i < list.States.Count; i++)
                        {
                            SendPerformanceTable(list.States[i].Index);
                        }
                    }

                    return valid;
                }

                /// <summary>
                /// Re-applies the current table without changing any entry.
                /// </summary>
                public static bool ReloadStates()
                {
                    RebuildPstateList();

                    bool valid = DeviceControl.CollectDevices();

                    return valid;
                }

                /// <summary>
                /// Needs the table to be loaded. Every entry gets its default Enabled, VoltageId
                /// and Voltage and is saved at once, whatever happens later. The active settings
                /// are then rebuilt from the saved set, and the result comes from
                /// DeviceControl.TryStart rather than CollectDevices.
                /// </summary>
                public static bool SyncStates()
                {
                    if (!ConfigRoot.Processor.StatesLoaded)
                    {
                        return false;
                    }

                    for (int i = 0; i < ConfigRoot.Processor.Performance.Table.Entries.Count; i++)
                    {
                        ConfigRoot.Processor.Performance.Table.Entries[i].Enabled = ConfigRoot.Processor.Performance.Table.Entries[i].DefaultEnabled;

                        ConfigRoot.Processor.Performance.Table.Entries[i].VoltageId = ConfigRoot.Processor.Performance.Table.Entries[i].DefaultVoltageId;

                        ConfigRoot.Processor.Performance.Table.Entries[i].Voltage = ConfigRoot.Processor.Performance.Table.Entries[i].DefaultVoltage;

                        SendPerformanceTable(i);
                    }

                    Settings.Active.Entries.Clear();

                    for (int i = 0; i < Settings.Saved.Count; i++)
                    {
                        // Only the clock, power, control and status fields are copied;
                        // HighestRatio and HighestVoltage keep their default values in these
                        // entries.
                        var item = new NHC_DEFINITION.DeviceDefinition.DefinitionEntry();

                        item.ClockId = Settings.Saved.Entries[i].ClockId;

                        item.Power = Settings.Saved.Entries[i].Power;

                        item.ControlValue = Settings.Saved.Entries[i].ControlValue;

                        item.StatusValue = Settings.Saved.Entries[i].StatusValue;

                        Settings.Active.Entries.Add(item);
                    }

                    // Count is taken from the rebuilt list, which has one item per saved entry.
                    Settings.Active.Count = (uint)Settings.Active.Entries.Count;

                    bool started = DeviceControl.TryStart();

                    return started;
                }

                /// <summary>
                /// The check uses an exact type comparison, so a subclass of FrequencyState is
                /// reported as not found. Failure also returns 0, so callers must rely on found
                /// rather than on the return value.
                /// </summary>
                public static uint GetStateValue(object state, ref bool found)
                {
                    if (state != null && state.GetType() == typeof(NHC_DEFINITION.Definitions.PowerStates.FrequencyState))
                    {
                        found = true;

                        NHC_DEFINITION.Definitions.PowerStates.FrequencyState frequencyState = (NHC_DEFINITION.Definitions.PowerStates.FrequencyState)state;

                        return ScaleVoltageByRatio(frequencyState.VoltageId, frequencyState.DefaultVoltageId, frequencyState.DefaultVoltage);
                    }

                    found = false;

                    return 0;
                }

                /// <summary>
                /// The key is built from the entry's MultiplierId; for example, MultiplierId 12
                /// becomes "MultiplierId_12". Entries that share a MultiplierId therefore write to
                /// the same key. VoltageId is stored only when voltage control is supported.
                /// </summary>
                private static void SendPerformanceTable(int idx)
                {
                    if (ConfigRoot.Processor.VoltageControlSupported)
                    {
                        Application.SettingsStore.WriteUInt("ProcessorControl", new string[] { "PerformanceTable" }, "MultiplierId_" + ConfigRoot.Processor.Performance.Table.Entries[idx].MultiplierId.ToString(), new uint[] { ConfigRoot.Processor.Performance.Table.Entries[idx].Enabled, ConfigRoot.Processor.Performance.Table.Entries[idx].VoltageId }, new string[] { "Enabled", "VoltageId" }, Application.SettingsStore.WriteMode.Cached);
                    }
                    else
                    {
                        Application.SettingsStore.WriteUInt("ProcessorControl", new string[] { "PerformanceTable" }, "MultiplierId_" + ConfigRoot.Processor.Performance.Table.Entries[idx].MultiplierId.ToString(), new uint[] { ConfigRoot.Processor.Performance.Table.Entries[idx].Enabled }, new string[] { "Enabled" }, Application.SettingsStore.WriteMode.Cached);
                    }
                }

                /// <summary>
                /// Shifts right by start and keeps size bits; for example, 0x1234 with start 4 and
                /// size 8 gives 0x123 &amp; 0xFF = 0x23.
                /// </summary>
                private static uint ExtractBits(ulong value, int start, int size)
                {
                    ulong left = BuildBitMask(size);

                    ulong right = value >> start;

                    right &= left;

                    return (uint)right;
                }

                /// <summary>
                /// For the Raw kind, the msr argument itself is returned and nothing is read.
                /// Otherwise the register is read on the default processor and the low or high half
                /// is chosen. Any other kind leaves the value at 0. Because the shift is applied to
                /// a 32-bit value, C# uses only the low five bits of start.
                /// </summary>
                private static uint ReadField(uint msr, int start, int size, NHC_DEFINITION.Core.FieldKind kind)
                {
                    uint value = 0;

                    uint low = 0;

                    uint high = 0;

                    ulong left;

                    ulong right;

                    if (kind == NHC_DEFINITION.Core.FieldKind.Raw)
                    {
                        return msr;
                    }

                    DriverDeviceState.Io.TryRead(msr, ref low, ref high, NativeMethods.DefaultProcessor);

                    if (kind == NHC_DEFINITION.Core.FieldKind.Low)
                    {
                        value = low;
                    }
                    else if (kind == NHC_DEFINITION.Core.FieldKind.High)
                    {
                        value = high;
                    }

                    left = BuildBitMask(size);

                    right = value >> start;

                    right &= left;

                    return (uint)right;
                }

                /// <summary>
                /// Sets the lowest num bits: 5 gives 0x1F, 0 or a negative value gives 0, and
                /// anything above 64 is capped to all 64 bits. Building the mask bit by bit avoids
                /// shifting by 64, which C# would treat as a shift by 0.
                /// </summary>
                public static ulong BuildBitMask(int num)
                {
                    ulong mask = default(ulong);

                    if (num > 64)
                    {
                        num = 64;
                    }

                    for (int i = 0; i < num; i++)
                    {
                        mask |= (((ulong)1) << i);
                    }

                    return mask;
                }

                /// <summary>
                /// The two shifted values are combined with OR, so if their fields overlap, the
                /// bits merge rather than one replacing the other.
                /// </summary>
                private static ulong ShiftAndCombine(ulong a, int b, ulong c, int d)
                {
                    ulong ret;
                    ret = (((ulong)a << b) | ((ulong)c << d));
                    return ret;

                }

                private static ulong ShiftValue(ulong a, int b)
                {
                    ulong ret;
                    ret = (((ulong)a << b));
                    return ret;

                }
            }
        }

        public static partial class Firmware
        {
            public static partial class DeviceCache
            {
                /// <summary>
                /// Holds the result of the most recent Load stage that ran, and is false after any
                /// stage fails.
                /// </summary>
                public static bool IsLoaded
                {
                    get
                    {
                        return isLoaded;
                    }
                }

                /// <summary>
                /// Runs three stages in order: section loading, table registration and record
                /// building. Each stage sets isLoaded, and the first failure returns at once. The
                /// logging flag is read once at the start, so a change during the load has no
                /// effect. The failure event is written only when the last stage fails.
                /// </summary>
                public static bool Load(ref NHC_DEFINITION.DeviceDefinition definition)
                {
                    uint[] indices = null;

                    string[] names = null;

                    ulong[] values = null;

                    bool logging = AppCore.Logging.Log.IsEnabled;

                    if (logging)
                    {
                        AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event053);
                    }

                    isLoaded = TryLoadSections(ref indices, ref names, ref values);

                    if (!isLoaded)
                    {
                        return isLoaded;
                    }

                    if (logging)
                    {
                        AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event052);
                    }

                    isLoaded = RegisterTables();

                    if (!isLoaded)
                    {
                        return isLoaded;
                    }

                    if (logging)
                    {
                        AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event054);
                    }

                    isLoaded = TryBuildRecords(ref definition);

                    if (!isLoaded && logging)
                    {
                        AppCore.Logging.Log.WriteCode(AppCore.Logging.LogCode.Event055);
                    }

                    return isLoaded;
                }

                /// <summary>
                /// Any Cmd above 15 shares the slot at indexMap[16]. Value is written low byte
                /// first, so 0x11223344 is stored as 44 33 22 11. The slot and the three bytes
                /// after it must lie within pps2Data.
                /// </summary>
                private static void WriteTableEntry(uint Cmd, uint Value)
                {
                    int nIndex;

                    if (Cmd > 15)
                    {
                        nIndex = indexMap[16];
                    }
                    else
                    {
                        nIndex = indexMap[Cmd];
                    }

                    pps2Data[nIndex] = (byte)Value;
                    pps2Data[nIndex + 1] = (byte)(Value >> 8);
                    pps2Data[nIndex + 2] = (byte)(Value >> 16);
                    pps2Data[nIndex + 3] = (byte)(Value >> 24);
                }

                /// <summary>
                /// The name list and the data list are matched by position, so each name must be
                /// added in the same order as its byte array: PPS2 with pps2Data, and PPSS with
                /// commandBytes.
                /// </summary>
                private static bool RegisterTables()
                {
                    var list1 = new System.Collections.Generic.List<string>();

                    var list2 = new System.Collections.Generic.List<byte[]>();

                    list1.Add("PPS2");

                    list2.Add(pps2Data);

                    list1.Add("PPSS");

                    list2.Add(commandBytes);

                    return Interop.ErrorNotifier.Validator.InvokeValidation(list1, list2);
                }
            }
        }
    }
}
