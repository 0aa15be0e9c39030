/*
 * Reads the PerformanceControl section of a CPU configuration node into the shared
 * ConfigRoot.Performance tables and into the caller's BoundsSettings. The MSR child must hold at
 * least one Control, Status and Bounds node. For each quantity the Control nodes are searched
 * first, then Status, then Bounds for minimum and maximum together, and address and field texts
 * are converted only after all of them match. MatchNodeNames, ParseRegisterPair and
 * ReadValueRegister do the per-node matching and parsing. The result is false when the section, an
 * MSR list, a multiplier register or the multiplier decode table is missing or fails to parse, and
 * true otherwise, with HasVoltageControl recording whether the optional voltage data was complete.
 */
using System;
using System.Linq;
using System.Xml;
using Readers = Utilities.XmlTools;
using Conversions = Utilities.NumberText;
using NHC_DEFINITION;

namespace DORDEREX
{
    public static partial class Hardware
    {
        public partial class Cpu
        {
            public static partial class CpuControlLoader
            {
                /// <summary>
                /// 读取CONFIG中的性能控制。
                /// </summary>
                private static bool TryReadPerformanceControl(
                    Readers.XmlConfigReader reader,
                    XmlNode config,
                    ref BoundsSettings settings)
                {
                    // PerformanceControl and its MSR child are both required; if either is missing
                    // the read ends before any shared state or settings are touched.
                    XmlNode pc = reader.GetChild(config, "PerformanceControl");
                    if (pc == null) return false;
                    XmlNode msr = reader.GetChild(pc, "MSR");
                    if (msr == null) return false;
                    // SelectNodes with a bare name selects direct child elements of that name. All
                    // three lists need at least one node even though only the multiplier data is
                    // compulsory, so an MSR with no Bounds child fails the whole read.
                    XmlNodeList pcc = msr.SelectNodes("Control");
                    XmlNodeList pcs = msr.SelectNodes("Status");
                    XmlNodeList pcb = msr.SelectNodes("Bounds");
                    if (pcc == null) return false;
                    if (pcs == null) return false;
                    if (pcb == null) return false;
                    if (pcc.Count < 1) return false;
                    if (pcs.Count < 1) return false;
                    if (pcb.Count < 1) return false;

                    // 读取倍频寄存器。
                    bool multiplierOk = false;
                    // As used below, control and status end up as arrays whose index 0 is address
                    // text and index 1 is field text; minimum and maximum also carry an optional
                    // entry at index 2.
                    string[] control = null, status = null;
                    string[] minimum = null, maximum = null;
                    // The first Control node after which MatchNodeNames leaves a non-null array
                    // wins. Status is searched only after a control match, so status stays null
                    // when no control is found.
                    for (int ci = 0; ci < pcc.Count; ci++)
                    {
                        MatchNodeNames(reader, pcc[ci], MultiplierKeys, ref control, null);
                        if (control != null) break;
                    }
                    if (control != null)
                    {
                        for (int si = 0; si < pcs.Count; si++)
                        {
                            MatchNodeNames(reader, pcs[si], MultiplierKeys, ref status, null);
                            if (status != null) break;
                        }
                    }
                    if (control != null && status != null)
                    {
                        // 读取边界值。
                        for (int bi = 0; bi < pcb.Count; bi++)
                        {
                            MatchNodeNames(reader, pcb[bi], MinMultiplierKeys, ref minimum, RangeFlags);
                            MatchNodeNames(reader, pcb[bi], MaxMultiplierKeys, ref maximum, RangeFlags);
                            if (minimum == null || maximum == null) continue;
                            multiplierOk = true;
                            // A non-empty third entry is copied into settings and marks
                            // IsSupported. A null or empty entry leaves those settings fields as
                            // the caller passed them.
                            if (minimum[2] != null && minimum[2].Length != 0)
                            {
                                settings.HasCache = true;
                                settings.Image = minimum[2];
                                settings.IsSupported = true;
                            }
                            if (maximum[2] != null && maximum[2].Length != 0)
                            {
                                settings.HasMaxMultiplier = true;
                                settings.Architecture = maximum[2];
                                settings.IsSupported = true;
                            }
                            break;
                        }
                    }
                    // Up to here nothing has been written to ConfigRoot, so returning false at
                    // this point leaves the shared tables unchanged.
                    if (!multiplierOk) return false;

                    // From here on ConfigRoot is updated in place. A ParseRegisterPair failure
                    // only clears multiplierOk, so the remaining conversions still run, and values
                    // already stored stay in ConfigRoot when false is returned at the check
                    // further down.
                    ConfigRoot.Performance.Msr.Control.MultiplierAddress = Conversions.Text.ToUInt32(control[0]);
                    if (!ParseRegisterPair(control[1],
                        ref ConfigRoot.Performance.Msr.Control.MultiplierField,
                        ref ConfigRoot.Performance.Msr.Control.MultiplierLowBit,
                        ref ConfigRoot.Performance.Msr.Control.MultiplierHighBit))
                    {
                        multiplierOk = false;
                    }
                    ConfigRoot.Performance.Msr.Status.MultiplierAddress = Conversions.Text.ToUInt32(status[0]);
                    if (!ParseRegisterPair(status[1],
                        ref ConfigRoot.Performance.Msr.Status.MultiplierField,
                        ref ConfigRoot.Performance.Msr.Status.MultiplierLowBit,
                        ref ConfigRoot.Performance.Msr.Status.MultiplierHighBit))
                    {
                        multiplierOk = false;
                    }
                    // ReadValueRegister is tried first and sets the address and field directly.
                    // When it reports false, the same texts are read again as an address plus a
                    // register pair split into field, low bit and high bit, the same way as
                    // Control and Status.
                    if (!ReadValueRegister(minimum[0], minimum[1],
                        ref ConfigRoot.Performance.Msr.Bounds.MinMultiplierAddress,
                        ref ConfigRoot.Performance.Msr.Bounds.MinMultiplierField))
                    {
                        ConfigRoot.Performance.Msr.Bounds.MinMultiplierAddress = Conversions.Text.ToUInt32(minimum[0]);
                        if (!ParseRegisterPair(minimum[1],
                            ref ConfigRoot.Performance.Msr.Bounds.MinMultiplierField,
                            ref ConfigRoot.Performance.Msr.Bounds.MinMultiplierLowBit,
                            ref ConfigRoot.Performance.Msr.Bounds.MinMultiplierHighBit))
                        {
                            multiplierOk = false;
                        }
                    }
                    if (!ReadValueRegister(maximum[0], maximum[1],
                        ref ConfigRoot.Performance.Msr.Bounds.MaxMultiplierAddress,
                        ref ConfigRoot.Performance.Msr.Bounds.MaxMultiplierField))
                    {
                        ConfigRoot.Performance.Msr.Bounds.MaxMultiplierAddress = Conversions.Text.ToUInt32(maximum[0]);
                        if (!ParseRegisterPair(maximum[1],
                            ref ConfigRoot.Performance.Msr.Bounds.MaxMultiplierField,
                            ref ConfigRoot.Performance.Msr.Bounds.MaxMultiplierLowBit,
                            ref ConfigRoot.Performance.Msr.Bounds.MaxMultiplierHighBit))
                        {
                            multiplierOk = false;
                        }
                    }
                    // Any failed register pair among control, status, minimum or maximum ends the
                    // read here, before the decode table is consulted.
                    if (!multiplierOk) return false;

                    // 解码器修正表。（倍频）
                    string[] decode = reader.GetValue(pc, "Decode", "Multiplier", LimitKeys);
                    // The multiplier decode table is mandatory. Entries 0 to 5 of the array feed
                    // Base, Mask, Shift, Offset, Step and Ratio in that order, each through its
                    // own numeric conversion.
                    if (decode == null) return false;
                    ConfigRoot.Performance.Decode.Multiplier.Base = Conversions.Text.ToDouble(decode[0]);
                    ConfigRoot.Performance.Decode.Multiplier.Mask = Conversions.Text.ToUInt32(decode[1]);
                    ConfigRoot.Performance.Decode.Multiplier.Shift = Conversions.Text.ToDouble(decode[2]);
                    ConfigRoot.Performance.Decode.Multiplier.Offset = Conversions.Text.ToUInt32(decode[3]);
                    ConfigRoot.Performance.Decode.Multiplier.Step = Conversions.Text.ToDouble(decode[4]);
                    ConfigRoot.Performance.Decode.Multiplier.Ratio = Conversions.Text.ToInt32(decode[5]);
                    // Entries 6 and 7 count only as a pair: both must be non-null to reach
                    // settings and set HasDynamicClock, and one without the other is ignored.
                    if (decode[6] != null && decode[7] != null)
                    {
                        settings.Name = decode[6];
                        settings.CodeName = decode[7];
                        settings.HasDynamicClock = true;
                        settings.IsSupported = true;
                    }

                    // 前馈与滤波器修正表。（倍频）
                    string exclude = reader.GetValue(pc, "Filter", "Multiplier", "exclude");
                    // The exclude attribute is a semicolon-separated list of integers appended to
                    // Excluded. Empty pieces are skipped, so "3;;5;" adds 3 and 5, and a missing
                    // attribute adds nothing.
                    if (exclude != null)
                    {
                        string[] pjf = exclude.Split(new char[] { ';' });
                        for (int pje = 0; pje < pjf.Length; pje++)
                        {
                            if (pjf[pje].Length == 0) continue;
                            ConfigRoot.Performance.Filter.Multiplier.Excluded.Add(
                                Conversions.Text.ToInt32(pjf[pje]));
                        }
                    }
                    // The include attribute follows the same list format and adds to Included;
                    // when it is missing, Included is left as it was.
                    string include = reader.GetValue(pc, "Warning", "Multiplier", "include");
                    if (include != null)
                    {
                        string[] piw = include.Split(new char[] { ';' });
                        for (int piv = 0; piv < piw.Length; piv++)
                        {
                            if (piw[piv].Length == 0) continue;
                            ConfigRoot.Performance.Warning.Multiplier.Included.Add(
                                Conversions.Text.ToInt32(piw[piv]));
                        }
                    }
                    // The multiplier limits are applied only when exactly two values come back,
                    // read as low then high. Any other count leaves the previous limits in place.
                    string[] restricted = reader.GetValue(pc, "MSR", "Restricted", MultiplierRangeKeys);
                    if (restricted != null && restricted.Length == 2)
                    {
                        ConfigRoot.Performance.Msr.Limits.MultiplierLow = Conversions.Text.ToUInt64(restricted[0]);
                        ConfigRoot.Performance.Msr.Limits.MultiplierHigh = Conversions.Text.ToUInt64(restricted[1]);
                    }

                    // 读取电压寄存器。
                    bool voltageOk = false;
                    // The voltage search repeats the multiplier search over the same node lists
                    // with voltage keys. A failure here never makes the method return false; it
                    // only decides HasVoltageControl.
                    string[] voltageControl = null, voltageStatus = null;
                    string[] voltageMinimum = null, voltageMaximum = null;
                    for (int ci = 0; ci < pcc.Count; ci++)
                    {
                        MatchNodeNames(reader, pcc[ci], VoltageKeys, ref voltageControl, null);
                        if (voltageControl != null) break;
                    }
                    if (voltageControl != null)
                    {
                        for (int si = 0; si < pcs.Count; si++)
                        {
                            MatchNodeNames(reader, pcs[si], VoltageKeys, ref voltageStatus, null);
                            if (voltageStatus != null) break;
                        }
                    }
                    if (voltageControl != null && voltageStatus != null)
                    {
                        // 读取边界值。
                        for (int bi = 0; bi < pcb.Count; bi++)
                        {
                            // The same Bounds rule applies as for the multiplier: the first node
                            // after which both arrays are set ends the loop, and non-empty third
                            // entries go to the voltage-related settings fields.
                            MatchNodeNames(reader, pcb[bi], MinVoltageKeys, ref voltageMinimum, RangeFlags);
                            MatchNodeNames(reader, pcb[bi], MaxVoltageKeys, ref voltageMaximum, RangeFlags);
                            if (voltageMinimum == null || voltageMaximum == null) continue;
                            voltageOk = true;
                            if (voltageMinimum[2] != null && voltageMinimum[2].Length != 0)
                            {
                                settings.HasPower = true;
                                settings.Cache = voltageMinimum[2];
                                settings.IsSupported = true;
                            }
                            if (voltageMaximum[2] != null && voltageMaximum[2].Length != 0)
                            {
                                settings.HasText = true;
                                settings.Text = voltageMaximum[2];
                                settings.IsSupported = true;
                            }
                            break;
                        }
                    }

                    // This block runs only when control, status and both bounds matched. A parse
                    // failure inside it clears voltageOk without undoing values already written to
                    // ConfigRoot.
                    if (voltageOk)
                    {
                        ConfigRoot.Performance.Msr.Control.VoltageAddress = Conversions.Text.ToUInt32(voltageControl[0]);
                        if (!ParseRegisterPair(voltageControl[1],
                            ref ConfigRoot.Performance.Msr.Control.VoltageField,
                            ref ConfigRoot.Performance.Msr.Control.VoltageLowBit,
                            ref ConfigRoot.Performance.Msr.Control.VoltageHighBit))
                        {
                            voltageOk = false;
                        }
                        ConfigRoot.Performance.Msr.Status.VoltageAddress = Conversions.Text.ToUInt32(voltageStatus[0]);
                        if (!ParseRegisterPair(voltageStatus[1],
                            ref ConfigRoot.Performance.Msr.Status.VoltageField,
                            ref ConfigRoot.Performance.Msr.Status.VoltageLowBit,
                            ref ConfigRoot.Performance.Msr.Status.VoltageHighBit))
                        {
                            voltageOk = false;
                        }
                        // The same fallback applies as for the multiplier bounds:
                        // ReadValueRegister first, then address plus register pair.
                        if (!ReadValueRegister(voltageMinimum[0], voltageMinimum[1],
                            ref ConfigRoot.Performance.Msr.Bounds.MinVoltageAddress,
                            ref ConfigRoot.Performance.Msr.Bounds.MinVoltageField))
                        {
                            ConfigRoot.Performance.Msr.Bounds.MinVoltageAddress = Conversions.Text.ToUInt32(voltageMinimum[0]);
                            if (!ParseRegisterPair(voltageMinimum[1],
                                ref ConfigRoot.Performance.Msr.Bounds.MinVoltageField,
                                ref ConfigRoot.Performance.Msr.Bounds.MinVoltageLowBit,
                                ref ConfigRoot.Performance.Msr.Bounds.MinVoltageHighBit))
                            {
                                voltageOk = false;
                            }
                        }
                        if (!ReadValueRegister(voltageMaximum[0], voltageMaximum[1],
                            ref ConfigRoot.Performance.Msr.Bounds.MaxVoltageAddress,
                            ref ConfigRoot.Performance.Msr.Bounds.MaxVoltageField))
                        {
                            ConfigRoot.Performance.Msr.Bounds.MaxVoltageAddress = Conversions.Text.ToUInt32(voltageMaximum[0]);
                            if (!ParseRegisterPair(voltageMaximum[1],
                                ref ConfigRoot.Performance.Msr.Bounds.MaxVoltageField,
                                ref ConfigRoot.Performance.Msr.Bounds.MaxVoltageLowBit,
                                ref ConfigRoot.Performance.Msr.Bounds.MaxVoltageHighBit))
                            {
                                voltageOk = false;
                            }
                        }
                    }

                    // 解码器修正表。（电压）
                    if (voltageOk)
                    {
                        // The voltage decode table is read only after every voltage register
                        // parsed. When it is absent, voltageOk turns false, which also skips the
                        // restricted range below.
                        string[] voltage = reader.GetValue(pc, "Decode", "Voltage", LimitKeys);
                        if (voltage == null)
                        {
                            voltageOk = false;
                        }
                        else
                        {
                            ConfigRoot.Performance.Decode.Voltage.Base = Conversions.Text.ToDouble(voltage[0]);
                            ConfigRoot.Performance.Decode.Voltage.Mask = Conversions.Text.ToUInt32(voltage[1]);
                            ConfigRoot.Performance.Decode.Voltage.Shift = Conversions.Text.ToDouble(voltage[2]);
                            ConfigRoot.Performance.Decode.Voltage.Offset = Conversions.Text.ToUInt32(voltage[3]);
                            ConfigRoot.Performance.Decode.Voltage.Step = Conversions.Text.ToDouble(voltage[4]);
                            ConfigRoot.Performance.Decode.Voltage.Ratio = Conversions.Text.ToInt32(voltage[5]);
                            // As with the multiplier table, entries 6 and 7 reach settings only
                            // when both are non-null.
                            if (voltage[6] != null && voltage[7] != null)
                            {
                                settings.VoltageDecodeStep = voltage[6];
                                settings.Stepping = voltage[7];
                                settings.HasMaximumClock = true;
                                settings.IsSupported = true;
                            }
                        }
                    }
                    if (voltageOk)
                    {
                        string[] voltageRestricted = reader.GetValue(pc, "MSR", "Restricted", VoltageRangeKeys);
                        // Unlike the multiplier limits, only a non-null result is checked here,
                        // and indices 0 and 1 are read as low and high.
                        if (voltageRestricted != null)
                        {
                            ConfigRoot.Performance.Msr.Limits.VoltageLow = Conversions.Text.ToUInt64(voltageRestricted[0]);
                            ConfigRoot.Performance.Msr.Limits.VoltageHigh = Conversions.Text.ToUInt64(voltageRestricted[1]);
                        }
                    }
                    // Reaching this line means the multiplier part succeeded, so the method
                    // returns true whether or not voltage control was usable. Callers learn the
                    // voltage outcome from HasVoltageControl; for example, a config with no
                    // voltage match in any Control node yields true with HasVoltageControl false.
                    ConfigRoot.Performance.HasVoltageControl = voltageOk;
                    return true;
                }
            }
        }
    }
}
