/*
 * Turns the processor's performance-state table into the active list of states, and estimates
 * power values for those states. ApplyPstateSettings loads each table entry's Enabled flag, and
 * its VoltageId when voltage control is on, from the settings store. It also caps how many entries
 * are enabled and recomputes each entry's Power through ScaleVoltageByRatio. RebuildPstateList
 * reads the Enabled and Power values left on the entries, so it reflects stored settings only
 * after ApplyPstateSettings has run. It builds Hardware.Settings.Active.States from the enabled
 * entries, takes ratio and voltage from matching Hardware.Settings.Definition states, and sorts in
 * the same direction as that definition list. CalculatePstateFrequency separately estimates a
 * value at a given multiplier from two definition states.
 */
namespace DORDEREX
{
    using NHC_DEFINITION;
    using System;
    using System.Management;
    using Numeric = Utilities;

    public static partial class Hardware
    {
        public partial class Cpu
        {
            public static partial class CpuPerformanceControl
            {
                /// <summary>
                /// Estimates a power figure for multiplierId by treating power per unit of ratio as
                /// a straight line through two definition states, index and referenceIndex, then
                /// multiplying by the ratio, so the result grows roughly with the square of the
                /// ratio. Both indices must be valid positions in
                /// Hardware.Settings.Definition.States.
                /// </summary>
                private static uint CalculatePstateFrequency(uint multiplierId, int index, int referenceIndex)
                    {
                        double ratio, referenceRatio, power, referencePower, currentRatio, powerPerRatio, slope, result;
                        ulong controlValue, referenceControlValue;
                        uint multiplier, referenceMultiplier;

                        controlValue = Hardware.Settings.Definition.States[index].ControlValue;

                        // The multiplier field sits in bits LowBit through HighBit of the control
                        // value, and the width passed is HighBit - LowBit + 1, so LowBit 0 and
                        // HighBit 7 give an 8-bit field. OverrideMultiplier is applied before
                        // conversion, and the reference state takes the same path so both ratios
                        // are comparable.
                        multiplier = Hardware.Cpu.CodeGenerator.OverrideMultiplier(ExtractBits(controlValue, Hardware.ConfigRoot.Processor.BitLayout.Control.LowBit, Hardware.ConfigRoot.Processor.BitLayout.Control.HighBit - Hardware.ConfigRoot.Processor.BitLayout.Control.LowBit + 1));

                        ratio = Hardware.ConfigRoot.Processor.Conversions.Multiplier.ToValue(multiplier);

                        referenceControlValue = Hardware.Settings.Definition.States[referenceIndex].ControlValue;

                        referenceMultiplier = Hardware.Cpu.CodeGenerator.OverrideMultiplier(ExtractBits(referenceControlValue, Hardware.ConfigRoot.Processor.BitLayout.Control.LowBit, Hardware.ConfigRoot.Processor.BitLayout.Control.HighBit - Hardware.ConfigRoot.Processor.BitLayout.Control.LowBit + 1));

                        referenceRatio = Hardware.ConfigRoot.Processor.Conversions.Multiplier.ToValue(referenceMultiplier);

                        power = Hardware.Settings.Definition.States[index].Power;

                        referencePower = Hardware.Settings.Definition.States[referenceIndex].Power;

                        currentRatio = Hardware.ConfigRoot.Processor.Conversions.Multiplier.ToValue(multiplierId);

                        // With one state, or two states at the same ratio, no slope can be formed
                        // because its denominator would be zero, so power is scaled linearly:
                        // power 100 at ratio 10 with currentRatio 8 gives 80.
                        if (index == referenceIndex || ratio == referenceRatio)
                        {
                            powerPerRatio = power / ratio;

                            result = powerPerRatio * currentRatio;
                        }
                        else
                        {
                            powerPerRatio = power / ratio;

                            // Slope of power-per-ratio between the two states. Example: power 100
                            // at ratio 10 (10 per unit) and reference power 36 at ratio 6 (6 per
                            // unit) give slope (6 - 10) / (6 - 10) = 1, and currentRatio 8 then
                            // yields (10 + 1 * (8 - 10)) * 8 = 64.
                            slope = (referencePower / referenceRatio - powerPerRatio) / (referenceRatio - ratio);

                            result = (powerPerRatio + slope * (currentRatio - ratio)) * currentRatio;
                        }

                        // The double result goes through the shared rounding helper, unlike
                        // ScaleVoltageByRatio, which truncates with a cast.
                        return Numeric.Rounding.ToUInt(result);
                    }
                /// <summary>
                /// Syncs the performance table entries with stored settings. changed is only ever
                /// set to true here, apart from the final reset, so callers should pass it in as
                /// false to learn whether this call altered anything.
                /// </summary>
                private static void ApplyPstateSettings(ref bool changed)
                    {
                        int enabledCount = 0;

                        uint[] values;

                        uint minimumVoltageId, maximumVoltageId;

                        var states = Hardware.ConfigRoot.Processor.Performance.Table.Entries;

                        // VoltageIdRange may be given in either order, so the bounds are
                        // normalised to minimumVoltageId ≤ maximumVoltageId before they bound the
                        // stored VoltageId. Equal bounds take the else branch with the same
                        // result.
                        if (Hardware.ConfigRoot.Processor.VoltageIdRange.End > Hardware.ConfigRoot.Processor.VoltageIdRange.Start)
                        {
                            minimumVoltageId = Hardware.ConfigRoot.Processor.VoltageIdRange.Start;

                            maximumVoltageId = Hardware.ConfigRoot.Processor.VoltageIdRange.End;
                        }
                        else
                        {
                            maximumVoltageId = Hardware.ConfigRoot.Processor.VoltageIdRange.Start;

                            minimumVoltageId = Hardware.ConfigRoot.Processor.VoltageIdRange.End;
                        }

                        for (int index = 0; index < states.Count; index++)
                        {
                            if (Hardware.ConfigRoot.Processor.VoltageControl)
                            {
                                // Reads Enabled and VoltageId for this multiplier from the cached
                                // store, falling back to the entry's defaults, with bounds of 0 to
                                // 1 for Enabled and the normalised range for VoltageId.
                                values = Application.SettingsStore.ReadUInt("ProcessorControl", new string[] { "PerformanceTable" }, $"MultiplierId_{states[index].MultiplierId}", new uint[] { states[index].DefaultEnabled, states[index].DefaultVoltageId }, new string[] { "Enabled", "VoltageId" }, new uint[] { 0, minimumVoltageId }, new uint[] { 1, maximumVoltageId }, Application.SettingsStore.ReadMode.Cached);

                                if (states[index].Enabled != values[0])
                                {
                                    states[index].Enabled = values[0];

                                    changed = true;
                                }

                                if (states[index].VoltageId != values[1])
                                {
                                    states[index].VoltageId = values[1];

                                    changed = true;
                                }

                                // Enabled entries are counted in table order, so the earliest ones
                                // stay on when more than MaxEnabledStates are stored. With a limit
                                // of 3, the fourth enabled entry and later ones are switched off,
                                // and the off value is written back so the store agrees with the
                                // table.
                                if (states[index].Enabled == 1)
                                {
                                    enabledCount++;

                                    if (enabledCount > Hardware.Settings.Definition.MaxEnabledStates)
                                    {
                                        states[index].Enabled = 0;

                                        changed = true;

                                        Application.SettingsStore.WriteUInt("ProcessorControl", new string[] { "PerformanceTable" }, $"MultiplierId_{states[index].MultiplierId}", new uint[] { states[index].Enabled, states[index].VoltageId }, new string[] { "Enabled", "VoltageId" }, Application.SettingsStore.WriteMode.Cached);
                                    }
                                }
                            }
                            else
                            {
                                // Without voltage control only the Enabled flag is stored, and
                                // VoltageId keeps whatever value the entry already holds.
                                values = Application.SettingsStore.ReadUInt("ProcessorControl", new string[] { "PerformanceTable" }, $"MultiplierId_{states[index].MultiplierId}", new uint[] { states[index].DefaultEnabled }, new string[] { "Enabled" }, new uint[] { 0 }, new uint[] { 1 }, Application.SettingsStore.ReadMode.Cached);

                                if (states[index].Enabled != values[0])
                                {
                                    states[index].Enabled = values[0];

                                    changed = true;
                                }

                                if (states[index].Enabled == 1)
                                {
                                    enabledCount++;

                                    if (enabledCount > Hardware.Settings.Definition.MaxEnabledStates)
                                    {
                                        states[index].Enabled = 0;

                                        changed = true;

                                        Application.SettingsStore.WriteUInt("ProcessorControl", new string[] { "PerformanceTable" }, $"MultiplierId_{states[index].MultiplierId}", new uint[] { states[index].Enabled }, new string[] { "Enabled" }, Application.SettingsStore.WriteMode.Cached);
                                    }
                                }
                            }

                            // Power is refreshed for every entry, enabled or not, since VoltageId
                            // may have changed above.
                            states[index].Power = ScaleVoltageByRatio(states[index].VoltageId, states[index].DefaultVoltageId, states[index].BasePower);
                        }

                        // If no entry ended up enabled, SyncStates is called and changed is forced
                        // to false, discarding any earlier true from this pass.
                        if (enabledCount == 0)
                        {
                            SyncStates();

                            changed = false;
                        }
                    }
                /// <summary>
                /// Scales basePower by the square of the ratio of the two voltages, and returns
                /// basePower unchanged when voltage control is off or the ids match. Example:
                /// voltage 1.0 against default 1.25 gives 1.0 / 1.5625 = 0.64, so basePower 100
                /// becomes 64, and any fraction is truncated by the cast.
                /// </summary>
                private static uint ScaleVoltageByRatio(uint voltageId, uint defaultVoltageId, uint basePower)
                    {
                        double voltage, defaultVoltage;

                        if (!Hardware.ConfigRoot.Processor.VoltageControl)
                        {
                            return basePower;
                        }

                        if (defaultVoltageId == voltageId)
                        {
                            return basePower;
                        }

                        defaultVoltage = Hardware.ConfigRoot.Processor.Conversions.Voltage.ToValue(defaultVoltageId);

                        voltage = Hardware.ConfigRoot.Processor.Conversions.Voltage.ToValue(voltageId);

                        return (uint)(voltage * voltage / (defaultVoltage * defaultVoltage) * basePower);
                    }
                /// <summary>
                /// Rebuilds Hardware.Settings.Active.States from scratch from the enabled table
                /// entries and sets StateCount last so it matches the list. If no entry is enabled,
                /// the list stays empty and StateCount is 0.
                /// </summary>
                private static void RebuildPstateList()
                    {
                        DeviceDefinition.DefinitionEntry entry;

                        var states = Hardware.ConfigRoot.Processor.Performance.Table.Entries;

                        Hardware.Settings.Active.States.Clear();

                        Hardware.Settings.Active.StateCount = 0;

                        for (int index = 0; index < states.Count; index++)
                        {
                            if (states[index].Enabled == 0)
                                continue;

                            entry = new DeviceDefinition.DefinitionEntry();

                            entry.SortOrder = states[index].SortOrder;

                            entry.Power = states[index].Power;

                            // Without voltage control, only the MultiplierId-derived field is
                            // placed, at the status and control low bits. Otherwise a second field
                            // derived from VoltageId is combined in at the layout's VoltageLowBit
                            // positions.
                            if (!Hardware.ConfigRoot.Processor.VoltageControl)
                            {
                                entry.StatusValue = ShiftValue((ulong)Hardware.Cpu.CodeGenerator.OverrideVoltage(states[index].MultiplierId), Hardware.ConfigRoot.Processor.BitLayout.Status.LowBit);

                                entry.ControlValue = ShiftValue((ulong)Hardware.Cpu.CodeGenerator.OverrideVoltage(states[index].MultiplierId), Hardware.ConfigRoot.Processor.BitLayout.Control.LowBit);
                            }
                            else
                            {
                                entry.StatusValue = ShiftAndCombine((ulong)Hardware.Cpu.CodeGenerator.OverrideVoltage(states[index].MultiplierId), Hardware.ConfigRoot.Processor.BitLayout.Status.LowBit, (ulong)Hardware.Cpu.CodeGenerator.OverrideMaximumClock(states[index].VoltageId), Hardware.ConfigRoot.Processor.BitLayout.Status.VoltageLowBit);

                                entry.ControlValue = ShiftAndCombine((ulong)Hardware.Cpu.CodeGenerator.OverrideVoltage(states[index].MultiplierId), Hardware.ConfigRoot.Processor.BitLayout.Control.LowBit, (ulong)Hardware.Cpu.CodeGenerator.OverrideMaximumClock(states[index].VoltageId), Hardware.ConfigRoot.Processor.BitLayout.Control.VoltageLowBit);
                            }

                            // Ratio and voltage come from the definition state whose ControlValue
                            // equals this entry's StatusValue, or are the largest values in the
                            // definitions when none matches.
                            entry.Ratio = GetHighestPstateRatio(entry.StatusValue);

                            entry.Voltage = GetHighestPstateVoltage(entry.StatusValue);

                            Hardware.Settings.Active.States.Add(entry);
                        }

                        // The sort direction copies the definition list: if its first SortOrder is
                        // not greater than its last, active states are sorted ascending, otherwise
                        // descending. A single entry needs no sort. List.Sort is not stable, so
                        // entries with equal SortOrder may swap places.
                        if (Hardware.Settings.Active.States.Count > 1)
                        {
                            if (Hardware.Settings.Definition.States[0].SortOrder <= Hardware.Settings.Definition.States[Hardware.Settings.Definition.States.Count - 1].SortOrder)
                            {
                                Hardware.Settings.Active.States.Sort(new Comparison<DeviceDefinition.DefinitionEntry>(ComparePstateAscending));
                            }
                            else
                            {
                                Hardware.Settings.Active.States.Sort(new Comparison<DeviceDefinition.DefinitionEntry>(ComparePstateDescending));
                            }
                        }

                        Hardware.Settings.Active.StateCount = (uint)Hardware.Settings.Active.States.Count;
                    }
                /// <summary>
                /// Scans definition states in order and returns the Ratio of the first one whose
                /// ControlValue equals value. With no match it returns the largest Ratio seen, and
                /// 0 for an empty list. Example: ratios 30, 20, 10 with a match on the second
                /// return 20, and no match returns 30.
                /// </summary>
                private static uint GetHighestPstateRatio(ulong value)
                    {
                        uint highest = 0, ratio;

                        int index = 0;

                        while (index < Hardware.Settings.Definition.States.Count)
                        {
                            ratio = Hardware.Settings.Definition.States[index].Ratio;

                            if (highest < ratio)
                                highest = ratio;

                            if (Hardware.Settings.Definition.States[index].ControlValue == value)
                                return ratio;

                            index++;
                        }

                        return highest;
                    }
                /// <summary>
                /// Same scan as GetHighestPstateRatio, over Voltage instead of Ratio.
                /// </summary>
                private static uint GetHighestPstateVoltage(ulong value)
                    {
                        uint highest = 0, voltage;

                        int index = 0;

                        while (index < Hardware.Settings.Definition.States.Count)
                        {
                            voltage = Hardware.Settings.Definition.States[index].Voltage;

                            if (highest < voltage)
                                highest = voltage;

                            if (Hardware.Settings.Definition.States[index].ControlValue == value)
                                return voltage;

                            index++;
                        }

                        return highest;
                    }
                /// <summary>
                /// Puts larger SortOrder first: returns -1 when left is larger, 0 when equal and 1
                /// otherwise, as List.Sort expects.
                /// </summary>
                private static int ComparePstateDescending(DeviceDefinition.DefinitionEntry left, DeviceDefinition.DefinitionEntry right)
                    {
                        if (left.SortOrder > right.SortOrder)
                        {
                            return -1;
                        }

                        if (left.SortOrder == right.SortOrder)
                        {
                            return 0;
                        }
                        return 1;
                    }
                /// <summary>
                /// Mirror of ComparePstateDescending, putting smaller SortOrder first.
                /// </summary>
                private static int ComparePstateAscending(DeviceDefinition.DefinitionEntry left, DeviceDefinition.DefinitionEntry right)
                    {
                        if (left.SortOrder < right.SortOrder)
                        {
                            return -1;
                        }
                        if (left.SortOrder == right.SortOrder)
                        {
                            return 0;
                        }
                        return 1;
                    }
            }
        }
    }
}
