/*
 * Exposes static read-only views and a selection setter over the decoder's shared node list,
 * per-entry flag list and active-index state. CurrentTemperature caches a reading: it calls
 * ReadTemperature only when currentMode is not ݩ.ݪ and then sets it, so later reads return
 * lastTemperature until ResetTemperature sets currentMode to ݩ.ݫ. ActiveZoneIndex2 keeps
 * ActiveZoneIndex on a flagged entry and writes changes to the settings store.
 */
namespace DORDEREX
{
    using System;
    using System.Collections.Generic;
    using NHC_DEFINITION.ฑ.ป;
    using NHC_DEFINITION.Sensors.Tree;
    using Ԯ;

    public static partial class Interop
    {
        public partial class BlockDecoder
        {
            #region public static bool HasItems

            public static bool HasItems
            {
                get
                {
                    // Same as Nodes.Count > 0, so an empty list gives false.
                    if( Nodes.Count > 0 )
                    {
                        return true;
                    }

                    return false;
                }
            }
            #endregion

            #region public static bool IsActive

            public static bool IsActive
            {
                get { return HasActiveZone; }
            }
            #endregion

            #region public static List<NHC_SENSOR_DESC_TREE_ROOT> Entries

            public static List<NHC_SENSOR_DESC_TREE_ROOT> Entries
            {
                get { return Nodes; }
            }

            #endregion

            #region public static double CurrentTemperature

            public static double CurrentTemperature
            {
                get
                {
                    if( HasActiveZone )
                    {
                        // -100 is returned both when no zone is active and when ActiveZoneIndex is
                        // outside Nodes, for example index 3 with 3 nodes, so callers cannot tell
                        // the two cases apart from the value.
                        if( ActiveZoneIndex < 0 || ActiveZoneIndex >= Nodes.Count )
                        {
                            return -100;
                        }
                        else if( currentMode != ݩ.ݪ )
                        {
                            // currentMode is set before the read, so the next getter call returns
                            // the cached lastTemperature without reading again.
                            currentMode = ݩ.ݪ;
                            lastTemperature = ReadTemperature( ActiveZoneIndex );
                        }

                        return lastTemperature;
                    }

                    return -100;
                }
            }
            #endregion

            #region public static int ActiveZoneIndex2

            public static int ActiveZoneIndex2
            {
                get
                {
                    if( HasActiveZone )
                    {
                        // The bounds check runs before EntryFlags is indexed, and it checks
                        // against Nodes.Count, so EntryFlags must hold at least as many items as
                        // Nodes.
                        if( ActiveZoneIndex >= 0 && ActiveZoneIndex < Nodes.Count && EntryFlags[ ActiveZoneIndex ] )
                        {
                            return ActiveZoneIndex;
                        }

                        // Otherwise the first flagged entry is taken and stored in ActiveZoneIndex
                        // without writing the setting; flags [false, true, true] yield 1.
                        for( int i = 0; i < EntryFlags.Count; i++ )
                        {
                            if( EntryFlags[ i ] )
                            {
                                ActiveZoneIndex = i;
                                return ActiveZoneIndex;
                            }
                        }

                        // With no flagged entry the stored index comes back unchanged, even if it
                        // is out of range or unflagged.
                        return ActiveZoneIndex;
                    }

                    return -1;
                }

                set
                {
                    if( HasActiveZone )
                    {
                        // A new value is accepted only when it is in range and flagged, and it is
                        // saved only when it differs.
                        if( value >= 0 && value < Nodes.Count && EntryFlags[ value ] )
                        {
                            if( ActiveZoneIndex != value )
                            {
                                ActiveZoneIndex = value;
                                // Stored in section ACPI under the key ProcessorTermalZone, in the
                                // direct write mode.
                                Application.SettingsStore.WriteInt( "ACPI", null, "ProcessorTermalZone", ActiveZoneIndex, Application.SettingsStore.WriteMode.Direct );
                            }
                        }
                    }
                }
            }
            #endregion

            #region public static List<bool> Flags

            public static List<bool> Flags
            {
                get { return EntryFlags; }
            }
            #endregion

            #region public static void ResetTemperature()

            public static void ResetTemperature()
            {
                // Only moves currentMode away from ݩ.ݪ, so the next CurrentTemperature read
                // fetches a fresh value; lastTemperature itself is kept.
                currentMode = ݩ.ݫ;
            }
            #endregion
        }
    }
}
