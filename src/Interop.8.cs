/*
 * Builds and keeps a static list of thermal zones, each holding entries that are read from ACPI
 * firmware objects or supplied by sensor devices, and picks one zone whose temperature is read.
 * LoadThermalZones fills the list from the firmware namespace. AddEntry, PruneEmptyNodes and
 * RemoveEntriesByHandle add or drop sensor entries. Each of these calls UpdateActiveZone
 * afterwards (LoadThermalZones only when Interop.Available), which recomputes every zone's
 * temperature entry, the per-zone flags and the chosen zone, then resets the reading mode.
 * ReadTemperature reads the chosen entry either from the device model or by evaluating the
 * firmware method, with -100 standing for no reading.
 */
using System.Collections.Generic;
using NHC_DEFINITION.Sensors.Tree;
using static NHC_DEFINITION.Sensors.Tree.NHC_SENSOR_DESC_TREE_ROOT;
using AcpiNames = NHC_DEFINITION.ฑ.ป.ᄤ;

namespace DORDEREX
{
    public static partial class Interop
    {
        public partial class BlockDecoder
        {
            /// <summary>
            /// Rebuilds Nodes from the firmware namespace; when Interop.Available is false nothing
            /// at all happens, so the list and the chosen zone stay as they were.
            /// </summary>
            public static void LoadThermalZones()
            {
                if (Interop.Available)
                {
                    bool fromThermalZones = false;
                    // _TZ_
                    AcpiNative.AmlBlock[] blocks = DecodeBlocks(new uint[] { 0x5F5A545Fu });
                    if (blocks != null && blocks.Length > 0)
                    {
                        blocks = ConcatBlocks(blocks);
                        fromThermalZones = true;
                    }

                    // Falls back to _SB_ only when the _TZ_ path is missing or lists nothing; if
                    // _TZ_ has children but none are thermal zones, fromThermalZones is still true
                    // and the result is an empty list.
                    if (!fromThermalZones)
                    {
                        // _SB_
                        blocks = DecodeBlocks(new uint[] { 0x5F42535Fu });
                        if (blocks != null && blocks.Length > 0)
                        {
                            blocks = ConcatBlocks(blocks);
                        }
                    }

                    // When both lookups return null, Nodes is left untouched; an empty array
                    // instead clears it and adds nothing.
                    if (blocks != null)
                    {
                        Nodes.Clear();
                        for (int i = 0; i < blocks.Length; i++)
                        {
                            NHC_SENSOR_DESC_TREE_ROOT node = new NHC_SENSOR_DESC_TREE_ROOT();
                            // Key becomes the zone handle, and Value goes through AcpiNames.ToName
                            // to give the zone's name.
                            node.Handle = blocks[i].Key;
                            node.Name = AcpiNames.ToName(blocks[i].Value);
                            node.Entries.Clear();
                            AcpiNative.AcpiHandle info = default(AcpiNative.AcpiHandle);

                            // A zone whose info query fails or whose Reserved2 is zero is still
                            // added, with no entries, so it never gets a temperature entry.
                            if (AcpiNative.QueryInfo(node.Handle, ref info) && info.Reserved2 != 0u)
                            {
                                AcpiNative.AmlBlock[] entries = AcpiNative.QueryEntries(info.Reserved2, 524288u);
                                if (entries != null)
                                {
                                    for (int j = 0; j < entries.Length; j++)
                                    {
                                        EntryKind kind;
                                        // Only the objects listed here become entries; any other
                                        // child of the zone reaches default and is skipped.
                                        switch (entries[j].Value)
                                        {
                                            case 0x3043415Fu: kind = EntryKind.Active0; break;              // _AC0
                                            case 0x3143415Fu: kind = EntryKind.Active1; break;              // _AC1
                                            case 0x3243415Fu: kind = EntryKind.Active2; break;              // _AC2
                                            case 0x3343415Fu: kind = EntryKind.Active3; break;              // _AC3
                                            case 0x3443415Fu: kind = EntryKind.Active4; break;              // _AC4
                                            case 0x3543415Fu: kind = EntryKind.Active5; break;              // _AC5
                                            case 0x3643415Fu: kind = EntryKind.Active6; break;              // _AC6
                                            case 0x3743415Fu: kind = EntryKind.Active7; break;              // _AC7
                                            case 0x3843415Fu: kind = EntryKind.Active8; break;              // _AC8
                                            case 0x3943415Fu: kind = EntryKind.Active9; break;              // _AC9
                                            case 0x5452435Fu: kind = EntryKind.CriticalTrip; break;         // _CRT
                                            case 0x544F485Fu: kind = EntryKind.HotTrip; break;              // _HOT
                                            case 0x5653505Fu: kind = EntryKind.PassiveTrip; break;          // _PSV
                                            case 0x5654525Fu: kind = EntryKind.RelativeValues; break;       // _RTV
                                            case 0x3143545Fu: kind = EntryKind.ThermalConstant1; break;     // _TC1
                                            case 0x3243545Fu: kind = EntryKind.ThermalConstant2; break;     // _TC2
                                            case 0x504D545Fu: kind = EntryKind.Temperature; break;          // _TMP
                                            case 0x5053545Fu: kind = EntryKind.SamplingPeriod; break;       // _TSP
                                            case 0x5453545Fu: kind = EntryKind.MinimumSamplingTime; break;  // _TST
                                            case 0x505A545Fu: kind = EntryKind.PollingPeriod; break;        // _TZP
                                            default: continue;
                                        }
                                        AddEntries(kind, entries[j].Value, entries[j].Key, node.Handle, ref node);
                                    }
                                }
                            }

                            Nodes.Add(node);
                        }
                    }

                    // Runs even when Nodes was left unchanged, so the chosen zone is recomputed
                    // after every load.
                    UpdateActiveZone();
                }
            }

            /// <summary>
            /// Adds a sensor-backed temperature entry to every zone whose Name equals name, or
            /// creates a zone when none matches. The initial value is read straight from
            /// Acpi.AcpiDevice.Devices, so both indexes must be valid there.
            /// </summary>
            public static void AddEntry(string name, string displayName, string source, string entryName, string sensorName, string sensorGroup, int deviceIndex, int elementIndex)
            {
                double value = Acpi.AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Field.NumericValue;

                // Method handle 0 together with real device and element indexes marks a sensor
                // entry, which ReadTemperature reads from the device model instead of evaluating a
                // method.
                EntryRecord entry = new EntryRecord(EntryKind.SensorTemperature, 0u, value, deviceIndex, elementIndex, entryName, sensorName, sensorGroup);
                bool found = false;

                for (int i = 0; i < Nodes.Count; i++)
                {
                    // The same entry object is added to each matching zone; displayName and source
                    // replace the zone's values only when they are not null.
                    if (Nodes[i].Name == name)
                    {
                        found = true;
                        if (displayName != null)
                        {
                            Nodes[i].DisplayName = displayName;
                        }
                        if (source != null)
                        {
                            Nodes[i].Source = source;
                        }
                        Nodes[i].Entries.Add(entry);
                        // Count - 1 skips the entry just added, and every earlier entry with the
                        // same name is marked overridden, so a sensor entry named _TMP takes the
                        // place of an earlier _TMP when UpdateActiveZone picks the temperature
                        // entry.
                        for (int j = 0; j < Nodes[i].Entries.Count - 1; j++)
                        {
                            if (Nodes[i].Entries[j].Name == entryName)
                            {
                                Nodes[i].Entries[j].Overridden = true;
                            }
                        }
                    }
                }

                if (!found)
                {
                    // A zone created here has no firmware handle set and holds only sensor
                    // entries.
                    NHC_SENSOR_DESC_TREE_ROOT node = new NHC_SENSOR_DESC_TREE_ROOT();
                    node.Name = name;
                    node.DisplayName = displayName;
                    node.Source = source;
                    node.Entries.Add(entry);
                    Nodes.Add(node);
                }

                UpdateActiveZone();
            }

            /// <summary>
            /// Drops every sensor entry from every zone, clears Overridden on what stays, then
            /// removes zones left empty, so a zone created by AddEntry disappears while firmware
            /// zones keep their firmware entries.
            /// </summary>
            public static void PruneEmptyNodes()
            {
                for (int i = 0; i < Nodes.Count; i++)
                {
                    for (int j = 0; j < Nodes[i].Entries.Count; j++)
                    {
                        if (Nodes[i].Entries[j].Kind == EntryKind.SensorTemperature)
                        {
                            // Stepping j back after RemoveAt keeps the element that shifted into
                            // this slot from being skipped; i-- below does the same for zones.
                            Nodes[i].Entries.RemoveAt(j);
                            j--;
                        }
                        else
                        {
                            // No sensor entry is left to override a firmware entry such as _TMP.
                            Nodes[i].Entries[j].Overridden = false;
                        }
                    }
                    if (Nodes[i].Entries.Count == 0)
                    {
                        Nodes.RemoveAt(i);
                        i--;
                    }
                }

                UpdateActiveZone();
            }

            /// <summary>
            /// Removes the entries whose DeviceIndex matches; firmware entries carry -1, so a real
            /// device index never removes them.
            /// </summary>
            public static void RemoveEntriesByHandle(int deviceIndex)
            {
                for (int i = 0; i < Nodes.Count; i++)
                {
                    for (int j = 0; j < Nodes[i].Entries.Count; j++)
                    {
                        if (Nodes[i].Entries[j].DeviceIndex == deviceIndex)
                        {
                            Nodes[i].Entries.RemoveAt(j);
                            j--;
                        }
                    }
                    // An entry stays overridden only while a later entry of its name is left, so a
                    // firmware _TMP whose sensor entry went counts again.
                    for (int j = 0; j < Nodes[i].Entries.Count; j++)
                    {
                        // Example: entries [firmware _TMP, sensor _TMP of device 2]; once device
                        // 2's entry is removed, FindLastIndex for the firmware _TMP returns 0,
                        // which is not greater than 0, so it is no longer overridden.
                        Nodes[i].Entries[j].Overridden = Nodes[i].Entries.FindLastIndex(e => e.Name == Nodes[i].Entries[j].Name) > j;
                    }
                    // A zone left with no entries is dropped, including a firmware zone that had
                    // no firmware entries of its own.
                    if (Nodes[i].Entries.Count == 0)
                    {
                        Nodes.RemoveAt(i);
                        i--;
                    }
                }

                UpdateActiveZone();
            }

            /// <summary>
            /// Sets each zone's TemperatureIndex to a non-overridden _TMP entry and picks the
            /// chosen zone: the saved setting if that zone has such an entry, otherwise the first
            /// zone that has one, which is then written back.
            /// </summary>
            private static void UpdateActiveZone()
            {
                HasActiveZone = false;
                EntryFlags.Clear();
                ActiveZoneIndex = -1;
                // The saved index is read with default 0 and bounds 0 to Nodes.Count - 1, before
                // the empty check below.
                int savedZone = Application.SettingsStore.ReadInt("ACPI", null, "ProcessorTermalZone", 0, 0, Nodes.Count - 1, Application.SettingsStore.ReadMode.Direct);
                bool savedZoneFound = false;

                // With no zones the method returns before OnZonesChanged, leaving HasActiveZone
                // false, EntryFlags empty and ActiveZoneIndex -1.
                if (Nodes.Count == 0)
                {
                    return;
                }

                for (int i = 0; i < Nodes.Count; i++)
                {
                    bool hasTemperature = false;
                    Nodes[i].TemperatureIndex = -1;
                    for (int j = 0; j < Nodes[i].Entries.Count; j++)
                    {
                        if (Nodes[i].Entries[j].Name == "_TMP" && !Nodes[i].Entries[j].Overridden)
                        {
                            // If a zone holds several non-overridden _TMP entries, the last one
                            // wins.
                            Nodes[i].TemperatureIndex = j;
                            hasTemperature = true;
                            if (ActiveZoneIndex == -1)
                            {
                                ActiveZoneIndex = i;
                            }
                            if (savedZone == i)
                            {
                                savedZoneFound = true;
                            }
                        }
                    }
                    // EntryFlags gets one flag per zone, in Nodes order, true when the zone has a
                    // usable _TMP.
                    EntryFlags.Add(hasTemperature);
                }

                // Example: zones [A without _TMP, B with _TMP, C with _TMP] and a saved 0; zone 0
                // has no _TMP, so ActiveZoneIndex stays 1, the first usable zone, and 1 is written
                // back. A saved 2 would be kept instead.
                if (savedZoneFound)
                {
                    ActiveZoneIndex = savedZone;
                }
                else if (ActiveZoneIndex != -1)
                {
                    Application.SettingsStore.WriteInt("ACPI", null, "ProcessorTermalZone", ActiveZoneIndex, Application.SettingsStore.WriteMode.Direct);
                }

                if (ActiveZoneIndex != -1)
                {
                    HasActiveZone = true;
                }

                OnZonesChanged();
            }

            /// <summary>
            /// Returns the zone's temperature in °C, or -100 when the zone has no temperature
            /// entry, the devices are missing or absent, the read throws, or the firmware method
            /// fails. zoneIndex is used directly as an index into Nodes.
            /// </summary>
            private static double ReadTemperature(int zoneIndex)
            {
                int entryIndex = Nodes[zoneIndex].TemperatureIndex;
                if (entryIndex == -1)
                {
                    return -100d;
                }

                EntryRecord entry = Nodes[zoneIndex].Entries[entryIndex];
                if (entry.Kind == EntryKind.SensorTemperature)
                {
                    if (Acpi.AcpiDevice.Devices == null)
                    {
                        return -100d;
                    }

                    int device = entry.DeviceIndex;
                    int element = entry.ElementIndex;
                    if (!Acpi.AcpiDevice.Devices[device].IsPresent)
                    {
                        return -100d;
                    }

                    double value;
                    try
                    {
                        // A refresh is requested before the value is taken, and any exception from
                        // either call becomes -100.
                        Acpi.AcpiDevices.RequestRefresh(device);
                        value = Acpi.AcpiDevice.Devices[device].Elements[element].Field.NumericValue;
                    }
                    catch
                    {
                        value = -100d;
                    }
                    return value;
                }

                int raw = 0;
                // Firmware path: evaluates the entry's method with the zone's handle, converts the
                // raw result, and caches it in entry.Value.
                if (!AcpiNative.TryExecuteWithCode(entry.MethodHandle, Nodes[zoneIndex].Handle, ref raw))
                {
                    return -100d;
                }
                entry.Value = ConvertTenthsKelvinToCelsius(raw);
                return entry.Value;
            }

            /// <summary>
            /// Example: a raw 3032 gives (3032 - 2732) / 10 = 30.0 °C, and 2732 gives 0.
            /// </summary>
            public static double ConvertTenthsKelvinToCelsius(double value)
            {
                return (value - 2732d) / 10d;
            }

            /// <summary>
            /// Zones in load order; ActiveZoneIndex, EntryFlags, TemperatureIndex lookups and the
            /// saved setting all index into this list.
            /// </summary>
            private static List<NHC_SENSOR_DESC_TREE_ROOT> Nodes = new List<NHC_SENSOR_DESC_TREE_ROOT>();
            private static List<bool> EntryFlags = new List<bool>();
            private static bool HasActiveZone;
            /// <summary>
            /// -1 means that no zone is chosen.
            /// </summary>
            private static int ActiveZoneIndex = -1;
            private static Ԯ.ݩ currentMode = Ԯ.ݩ.ݫ;
            private static double lastTemperature = -100d;

            public static void Load()
            {
                LoadThermalZones();
            }

            /// <summary>
            /// Reads the firmware's zones again; the entries that the model's devices added are put
            /// back, in their order, so their zones and the chosen zone stay. A zone that was kept
            /// (the firmware gave none) keeps its entries as it is.
            /// </summary>
            public static void Reload()
            {
                // The copy is taken first because LoadThermalZones clears Nodes whenever the
                // firmware lists anything. Zones still present afterwards are skipped, so only
                // sensor entries of replaced zones are re-added, and their values are read anew by
                // AddEntry.
                List<NHC_SENSOR_DESC_TREE_ROOT> previous = new List<NHC_SENSOR_DESC_TREE_ROOT>(Nodes);
                LoadThermalZones();
                foreach (NHC_SENSOR_DESC_TREE_ROOT node in previous.FindAll(node => !Nodes.Contains(node)))
                    foreach (EntryRecord entry in node.Entries)
                        if (entry.Kind == EntryKind.SensorTemperature)
                            AddEntry(node.Name, node.DisplayName, node.Source, entry.Name, entry.Caption, entry.Key, entry.DeviceIndex, entry.ElementIndex);
            }

            /// <summary>
            /// The scopes (devices, processors, thermal zones) declared below a namespace path, or
            /// null when the path is not found.
            /// </summary>
            private static AcpiNative.AmlBlock[] DecodeBlocks(uint[] path)
            {
                bool hasChildren = false;
                bool found = false;
                uint type = 0u;
                uint id = 0u;
                // A failed lookup or a path that is not found gives null, which lets
                // LoadThermalZones try the next path.
                if (!AcpiNative.SendBufferedArray(path, ref hasChildren, ref type, ref found, ref id) || !found)
                {
                    return null;
                }
                AcpiNative.AcpiHandle info = default(AcpiNative.AcpiHandle);
                if (!AcpiNative.QueryInfo(id, ref info))
                {
                    return null;
                }
                // A zero Reserved2 gives an empty array rather than null, so a path found with
                // nothing beneath it still counts as found.
                if (info.Reserved2 == 0u)
                {
                    return new AcpiNative.AmlBlock[0];
                }
                return AcpiNative.QueryEntries(info.Reserved2, 0x40000u);
            }

            /// <summary>
            /// Keeps the thermal zones (ACPI object type 13) of the blocks.
            /// </summary>
            private static AcpiNative.AmlBlock[] ConcatBlocks(AcpiNative.AmlBlock[] blocks)
            {
                List<AcpiNative.AmlBlock> zones = new List<AcpiNative.AmlBlock>();
                for (int i = 0; i < blocks.Length; i++)
                {
                    AcpiNative.AcpiHandle info = default(AcpiNative.AcpiHandle);
                    // Blocks whose info query fails are dropped along with those of other types.
                    if (AcpiNative.QueryInfo(blocks[i].Key, ref info) && info.Type == 13u)
                    {
                        zones.Add(blocks[i]);
                    }
                }
                return zones.ToArray();
            }

            /// <summary>
            /// Adds a firmware object of a zone; trip points and the temperature are converted to
            /// °C, the other objects keep their value.
            /// </summary>
            private static void AddEntries(EntryKind kind, uint name, ulong handle, ulong zoneHandle, ref NHC_SENSOR_DESC_TREE_ROOT node)
            {
                int raw = 0;
                double value = 0d;
                // When evaluation fails, the entry is still added with value 0.
                if (AcpiNative.TryExecuteWithCode(handle, zoneHandle, ref raw))
                {
                    // The conversion depends on EntryKind's declared order: every kind ordered at
                    // or before PassiveTrip is converted, plus Temperature.
                    value = kind <= EntryKind.PassiveTrip || kind == EntryKind.Temperature ? ConvertTenthsKelvinToCelsius(raw) : raw;
                }
                string text = AcpiNames.ToName(name);
                // DeviceIndex and ElementIndex of -1 mark a firmware entry, which
                // RemoveEntriesByHandle never matches for a real device and which ReadTemperature
                // reads by executing the stored handle.
                node.Entries.Add(new EntryRecord(kind, handle, value, -1, -1, text, text, null));
            }

            /// <summary>
            /// The zones or the active zone changed, so the next reading is taken fresh.
            /// </summary>
            private static void OnZonesChanged()
            {
                currentMode = Ԯ.ݩ.ݫ;
            }
        }
    }
}
