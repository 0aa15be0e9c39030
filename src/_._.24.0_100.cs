/*
 * Reads processor performance-state data from firmware and exposes CPU clock controls through
 * command dispatch. DeviceCache first sends a one-value request to obtain an address, lists named
 * entries from it, resolves each name's "_PR.<name>._PSS" object into Handles, then parses "PPSS"
 * buffers per handle and state into DefinitionEntry records. TryLoadSections must run before
 * TryBuildRecords, because TryBuildRecords reads only Handles and finds nothing while it is empty.
 * CommandRouter maps MenuCommand, StateCommand and PlayerCommand values onto hardware routines and
 * boxes multi-part results into object arrays. ClockController caches an iteration count, value,
 * ratio and timestamp, and recomputes them only while its PrimarySource or SecondarySource gate is
 * open; ResetModes reopens both.
 */
using System.Collections.Generic;
using ݿ = DORDEREX.Hardware;
using ٴ = DORDEREX.Bridges;

namespace DORDEREX
{
        public static partial class Hardware
        {
                public static partial class Firmware
                {
                        public static partial class DeviceCache
                        {
                                private static bool isLoaded = false;
                                /// <summary>
                                /// Holds one resolved handle per name that resolved. Its position
                                /// is both the slot passed to WriteTableEntry and the first index
                                /// TryBuildRecords passes to TryParseBuffer, so the two methods
                                /// agree only if Handles is not changed between them.
                                /// </summary>
                                public static List<ulong> Handles = new List<ulong>(0);
                                private static byte[] pps2Data = new byte[]{1, 160, 20, 147, 104, 0, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 48, 95, 80, 83, 83, 161, 70, 24, 160, 20, 147, 104, 1, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 49, 95, 80, 83, 83, 161, 78, 22, 160, 21, 147, 104, 10, 2, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 50, 95, 80, 83, 83, 161, 69, 21, 160, 21, 147, 104, 10, 3, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 51, 95, 80, 83, 83, 161, 76, 19, 160, 21, 147, 104, 10, 4, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 52, 95, 80, 83, 83, 161, 67, 18, 160, 21, 147, 104, 10, 5, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 53, 95, 80, 83, 83, 161, 74, 16, 160, 21, 147, 104, 10, 6, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 54, 95, 80, 83, 83, 161, 65, 15, 160, 21, 147, 104, 10, 7, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 55, 95, 80, 83, 83, 161, 72, 13, 160, 21, 147, 104, 10, 8, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 56, 95, 80, 83, 83, 161, 79, 11, 160, 21, 147, 104, 10, 9, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 57, 95, 80, 83, 83, 161, 70, 10, 160, 21, 147, 104, 10, 10, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 65, 95, 80, 83, 83, 161, 77, 8, 160, 21, 147, 104, 10, 11, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 66, 95, 80, 83, 83, 161, 68, 7, 160, 21, 147, 104, 10, 12, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 67, 95, 80, 83, 83, 161, 75, 5, 160, 21, 147, 104, 10, 13, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 68, 95, 80, 83, 83, 161, 66, 4, 160, 21, 147, 104, 10, 14, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 69, 95, 80, 83, 83, 161, 41, 160, 21, 147, 104, 10, 15, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 70, 95, 80, 83, 83, 161, 17, 164, 92, 47, 3, 95, 80, 82, 95, 67, 80, 85, 48, 95, 80, 83, 83};
                                private static readonly int[] indexMap = new int[]{14, 38, 63, 88, 113, 138, 163, 188, 213, 238, 263, 288, 313, 338, 363, 387, 405};
                                private static readonly byte[] commandBytes = new byte[]{2, 112, 0, 96, 112, 0, 97, 112, 18, 9, 7, 0, 0, 0, 0, 0, 0, 0, 99, 112, 0, 100, 112, 80, 80, 83, 50, 104, 96, 162, 24, 149, 100, 10, 6, 112, 131, 136, 131, 136, 96, 105, 0, 100, 0, 97, 112, 97, 136, 99, 100, 0, 117, 100, 112, 135, 96, 136, 99, 10, 6, 0, 164, 99};
                                /// <summary>
                                /// Sent as the only element of TryCommitValue's request; the reply
                                /// to that request is what TryLoadTables uses as its address.
                                /// </summary>
                                private static readonly uint expectedChecksum = 1599230047U;

                                /// <summary>
                                /// Rebuilds Handles from the firmware tables and returns true when
                                /// at least one name resolved. The three arrays are replaced
                                /// through ref only when TryLoadTables succeeds.
                                /// </summary>
                                private static bool TryLoadSections(ref uint[] ids, ref string[] names, ref ulong[] keys)
                                {
                                        // On failure this returns before Clear, so Handles keeps
                                        // whatever an earlier successful call left in it.
                                        if (!TryLoadTables(ref ids, ref names, ref keys))
                                                return false;
                                        Handles.Clear();
                                        bool found = false;
                                        uint handle = 0;
                                        for (int index = 0; index < names.Length; index++)
                                        {
                                                // For a name "CPU0" the looked-up path is
                                                // "_PR.CPU0._PSS". The uint handle is widened to
                                                // ulong when stored.
                                                if (TryResolveSymbol("_PR." + names[index] + "._PSS", ref handle))
                                                {
                                                        Handles.Add(handle);
                                                        int last = Handles.Count - 1;
                                                        // The table slot is the position in Handles and the
                                                        // id is the one of the name that resolved, so a name
                                                        // that failed earlier shifts no id into this slot.
                                                        WriteTableEntry((uint)last, ids[index]);
                                                        found = true;
                                                }
                                        }
                                        // False means the tables loaded but no name resolved,
                                        // which leaves Handles empty.
                                        return found;
                                }

                                /// <summary>
                                /// Encodes the path, sends it, and reports success only when the
                                /// send worked, the reply flag is set and the returned value is
                                /// nonzero. The flag and length outputs are discarded.
                                /// </summary>
                                private static bool TryResolveSymbol(string path, ref uint value)
                                {
                                        uint[] encoded = Interop.Caches.ArrayHelpers.EncodeName(path);
                                        bool flag = false;
                                        uint length = 0;
                                        bool succeeded = false;
                                        bool sent = Interop.AcpiNative.SendBufferedArray(encoded, ref flag, ref length, ref succeeded, ref value);
                                        if (sent && succeeded && value != 0)
                                                return true;
                                        // Clearing value on every failure means a caller that
                                        // reuses its variable, as TryLoadSections does with
                                        // handle, never sees a stale or partial result.
                                        value = 0;
                                        return false;
                                }

                                /// <summary>
                                /// Gets an address, queries it, then lists its entries into three
                                /// parallel arrays that share one index: the entry's Value as id, a
                                /// name derived from that Value, and the entry's Key. Each early
                                /// return happens before the arrays are assigned, so the caller's
                                /// arrays stay as they were.
                                /// </summary>
                                private static bool TryLoadTables(ref uint[] ids, ref string[] names, ref ulong[] keys)
                                {
                                        ulong address = 0;
                                        // Unlike TryResolveSymbol, this step accepts a zero reply
                                        // as the address.
                                        if (!TryCommitValue(ref address))
                                                return false;
                                        Interop.AcpiNative.AcpiHandle info = default;
                                        if (!Interop.AcpiNative.QueryInfo(address, ref info))
                                                return false;
                                        // A zero Reserved2 ends the load here rather than being
                                        // passed on to QueryEntries.
                                        if (info.Reserved2 == 0)
                                                return false;
                                        // The constant is passed unchanged as the second argument
                                        // of QueryEntries. A null or empty result is treated the
                                        // same as a failed query.
                                        Interop.AcpiNative.AmlBlock[] blocks = Interop.AcpiNative.QueryEntries(info.Reserved2, 786432u);
                                        if (blocks == null || blocks.Length <= 0)
                                                return false;
                                        // All three arrays get the same length as blocks, which is
                                        // what lets TryLoadSections index ids by the loop index
                                        // over names.
                                        ids = new uint[blocks.Length];
                                        names = new string[blocks.Length];
                                        keys = new ulong[blocks.Length];
                                        for (int index = 0; index < names.Length; index++)
                                        {
                                                ids[index] = blocks[index].Value;
                                                names[index] = NHC_DEFINITION.ฑ.ป.ᄤ.ᄨ(blocks[index].Value);
                                                keys[index] = blocks[index].Key;
                                        }
                                        return true;
                                }

                                /// <summary>
                                /// Sends a one-element request and copies the 32-bit reply into the
                                /// 64-bit address. It fails when the send fails or the reply flag
                                /// is not set; the flag and length outputs are ignored.
                                /// </summary>
                                private static bool TryCommitValue(ref ulong address)
                                {
                                        bool flag = false;
                                        uint length = 0;
                                        bool succeeded = false;
                                        uint value = 0;
                                        uint[] request = new uint[1];
                                        request[0] = expectedChecksum;
                                        if (!Interop.AcpiNative.SendBufferedArray(request, ref flag, ref length, ref succeeded, ref value))
                                                return false;
                                        if (!succeeded)
                                                return false;
                                        address = value;
                                        return true;
                                }

                                /// <summary>
                                /// Walks Handles in order and fills definition from the first
                                /// handle whose state 0 parses, then stops. Each parse asks "PPSS"
                                /// for the pair (handle index, state index) and gets seven ints
                                /// back. The first six become a record; the seventh, read from
                                /// state 0 only, is the state count. Returns false when no handle
                                /// yields state 0, which includes an empty Handles.
                                /// </summary>
                                private static bool TryBuildRecords(ref NHC_DEFINITION.DeviceDefinition definition)
                                {
                                        bool found = false;
                                        // Reused for every call: indices holds the (handle, state)
                                        // pair, values receives the seven parsed ints.
                                        int[] indices = new int[2];
                                        int[] values = new int[7];
                                        int lastValid = 0;
                                        for (int handleIndex = 0; handleIndex < Handles.Count; handleIndex++)
                                        {
                                                // States and Count are reset for each handle tried,
                                                // so a handle whose state 0 fails leaves no records
                                                // behind.
                                                definition.Definition.States.Clear();
                                                definition.Definition.Count = 0;
                                                uint maxValue = 0;
                                                indices[0] = handleIndex;
                                                indices[1] = 0;
                                                if (Interop.Caches.ArrayHelpers.TryParseBuffer("PPSS", indices, indices.Length, ref values, values.Length))
                                                {
                                                        definition.Definition.States.Add(CreateRecord(values, ref maxValue));
                                                        // Count comes from the seventh value of state 0.
                                                        // With a count of 0 or 1 the inner loop does not run
                                                        // and States holds just that one record.
                                                        definition.Definition.Count = (uint)values[6];
                                                        lastValid = 0;
                                                        found = true;
                                                        // Each state index appends exactly one record, so
                                                        // the position of a record in States equals its
                                                        // state number, and States[lastValid] is the record
                                                        // of the last state that parsed.
                                                        for (int state = 1; state < definition.Definition.Count; state++)
                                                        {
                                                                indices[0] = handleIndex;
                                                                indices[1] = state;
                                                                if (Interop.Caches.ArrayHelpers.TryParseBuffer("PPSS", indices, indices.Length, ref values, values.Length))
                                                                {
                                                                        definition.Definition.States.Add(CreateRecord(values, ref maxValue));
                                                                        lastValid = state;
                                                                }
                                                                else
                                                                {
                                                                        // A state that fails to parse repeats the last good
                                                                        // record. With Count 4 and state 2 failing, States
                                                                        // becomes [r0, r1, r1, r3]. Repeated records do not
                                                                        // pass through CreateRecord, so they leave maxValue
                                                                        // unchanged.
                                                                        NHC_DEFINITION.DeviceDefinition.DefinitionEntry previous = definition.Definition.States[lastValid];
                                                                        definition.Definition.States.Add(previous);
                                                                }
                                                        }
                                                }
                                                // Written for every handle tried; a handle whose
                                                // state 0 fails sets it to 0, and a later handle
                                                // that succeeds overwrites it.
                                                definition.Definition.MaxFrequency = maxValue;
                                                // Only the first handle with a valid state 0 is
                                                // used, even when later handles would parse too.
                                                if (found)
                                                        break;
                                        }
                                        return found;
                                }

                                /// <summary>
                                /// Copies values[0] to values[5] into a new entry in order and
                                /// raises maxValue to the largest SortOrder seen. For SortOrder
                                /// values 3600, 2800 and 1200, maxValue ends at 3600. values[6] is
                                /// not read here.
                                /// </summary>
                                private static NHC_DEFINITION.DeviceDefinition.DefinitionEntry CreateRecord(int[] values, ref uint maxValue)
                                {
                                        NHC_DEFINITION.DeviceDefinition.DefinitionEntry entry = new NHC_DEFINITION.DeviceDefinition.DefinitionEntry();
                                        entry.SortOrder = (uint)values[0];
                                        entry.Power = (uint)values[1];
                                        entry.Latency = (uint)values[2];
                                        entry.BusMasterLatency = (uint)values[3];
                                        entry.ControlValue = (uint)values[4];
                                        entry.StatusValue = (uint)values[5];
                                        if (maxValue < entry.SortOrder)
                                                maxValue = entry.SortOrder;
                                        return entry;
                                }

                        }

                }

                /// <summary>
                /// Maps each bridge command to one hardware call or value. Every handler returns
                /// false for a command it does not list and then leaves result as it was.
                /// </summary>
                public static class CommandRouter
                {
                        public static bool HandleCall(ٴ.MenuCommand command, object input, ref object result)
                        {
                                switch (command)
                                {
                                        case ٴ.MenuCommand.Menu035: return ݿ.IoControl.TryPackArrays(input, ref result);
                                        case ٴ.MenuCommand.Menu034: return ݿ.IoControl.TryPackBuffer(input, ref result);
                                        // The return value is the validity flag set by
                                        // GetStateValue, so result may be assigned even when false
                                        // is returned.
                                        case ٴ.MenuCommand.Menu033:
                                        {
                                                bool valid = false;
                                                result = ݿ.Cpu.CpuPerformanceControl.GetStateValue(input, ref valid);
                                                return valid;
                                        }
                                        case ٴ.MenuCommand.Menu032: result = ݿ.CpuProbe.BitParsing.LoadFeatureSet(); return true;
                                        case ٴ.MenuCommand.Menu026: result = ݿ.Settings; return true;
                                        case ٴ.MenuCommand.Menu025: result = ݿ.ConfigRoot; return true;
                                        case ٴ.MenuCommand.Menu024: result = ݿ.Cpu2; return true;
                                        case ٴ.MenuCommand.Menu028: result = ݿ.ClockController.ClockCalculationSetting.Value; return true;
                                        case ٴ.MenuCommand.Menu022: result = ݿ.Cpu2.ClockMhz; return true;
                                        case ٴ.MenuCommand.Menu021: result = ݿ.Cpu2.ProcessorCount; return true;
                                        // Returns true even when TryLoad fails; in that case
                                        // result is null, so callers must test result rather than
                                        // the return value. On success the order is present,
                                        // reading, flag, samples.
                                        case ٴ.MenuCommand.Menu031:
                                        {
                                                bool present = false;
                                                double reading = 0;
                                                bool flag = false;
                                                double[] samples = null;
                                                if (ݿ.Codecs.SensorReader.TryLoad(ref present, ref reading, ref flag, ref samples))
                                                        result = new object[] { present, reading, flag, samples };
                                                else
                                                        result = null;
                                                return true;
                                        }
                                        case ٴ.MenuCommand.Menu030: result = ݿ.SampleBuffer.Rows; return true;
                                        // Packed in the order IsReady, Average, Samples.
                                        case ٴ.MenuCommand.Menu029: result = new object[] { ݿ.SampleBuffer.IsReady, ݿ.SampleBuffer.Average, ݿ.SampleBuffer.Samples }; return true;
                                        case ٴ.MenuCommand.Menu023: result = CodecHost.PowerDispatcher.GetCurrentState(); return true;
                                        // Runs SaveState, which may recompute the values, and
                                        // packs them in the order iterations, value, ratio,
                                        // timestamp.
                                        case ٴ.MenuCommand.Menu027:
                                        {
                                                int iterations = 0;
                                                double value = 0, ratio = 0, timestamp = 0;
                                                ݿ.ClockController.SaveState(ref iterations, ref value, ref ratio, ref timestamp);
                                                result = new object[] { iterations, value, ratio, timestamp };
                                                return true;
                                        }
                                        default: return false;
                                }
                        }

                        /// <summary>
                        /// Applies a value-carrying command. Most cases return the callee's own
                        /// success flag.
                        /// </summary>
                        public static bool HandleValue(ٴ.StateCommand command, object value)
                        {
                                switch (command)
                                {
                                        case ٴ.StateCommand.State27:
                                                // An unboxing cast: null or a boxed value of an
                                                // unrelated type makes it throw instead of returning
                                                // false.
                                                ݿ.ClockController.ClockCalculationSetting.Value = (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e)value;
                                                return true;
                                        case ٴ.StateCommand.RunFromArray: return ݿ.IoControl.TryRunFromArray(value);
                                        case ٴ.StateCommand.ValidateState: return ݿ.Cpu.CpuPerformanceControl.ValidateState(value);
                                        case ٴ.StateCommand.CommitState: return ݿ.Cpu.CpuPerformanceControl.CommitState(value);
                                        case ٴ.StateCommand.ValidateStateList: return ݿ.Cpu.CpuPerformanceControl.ValidateStateList(value);
                                        default: return false;
                                }
                        }

                        /// <summary>
                        /// Triggers a state sync or reload, passing on the callee's result.
                        /// </summary>
                        public static bool HandleSignal(ٴ.PlayerCommand command, object input)
                        {
                                switch (command)
                                {
                                        case ٴ.PlayerCommand.SyncStates: return ݿ.Cpu.CpuPerformanceControl.SyncStates();
                                        case ٴ.PlayerCommand.ReloadStates: return ݿ.Cpu.CpuPerformanceControl.ReloadStates();
                                        default: return false;
                                }
                        }

                }

                public partial class ClockController
                {
                        /// <summary>
                        /// Runs only once the performance configuration is loaded; otherwise
                        /// Tolerance keeps its earlier value.
                        /// </summary>
                        private static void InitializeTiming()
                        {
                                if (ݿ.ConfigRoot.Performance.Loaded)
                                {
                                        // Tolerance is the decoded maximum multiplier, lowered by
                                        // one when TurboBoost equals 1. A decoded 45 then becomes
                                        // 44.
                                        Tolerance = ݿ.ConfigRoot.CpuSection.Performance.Multiplier.Decode(ݿ.ConfigRoot.Limits.MaximumMultiplier);
                                        if (ݿ.Cpu2.Features.Intel.TurboBoost == 1)
                                        {
                                                Tolerance--;
                                        }

                                }

                        }

                        /// <summary>
                        /// Loads the calculation setting, starts the clock source, derives
                        /// Tolerance and seeds Iterations.
                        /// </summary>
                        public static void Initialize()
                        {
                                ݿ.ClockController.ClockCalculationSetting.Load();
                                ݿ.ClockController.ClockSource.Initialize();
                                InitializeTiming();
                                // Until SaveState computes a value, the Iterations it reports is
                                // this clock in MHz.
                                Iterations = ݿ.Cpu2.ClockMhz;
                        }

                        /// <summary>
                        /// Reopens both gates, so the next SaveState and the next TryCommitState
                        /// each compute again instead of returning cached values.
                        /// </summary>
                        public static void ResetModes()
                        {
                                PrimarySource = Ԯ.ݩ.ݫ;
                                SecondarySource = Ԯ.ݩ.ݫ;
                        }

                        /// <summary>
                        /// Returns the cached values and, only while PrimarySource is open,
                        /// recomputes them once using the method chosen by ClockCalculationSetting.
                        /// </summary>
                        public static void SaveState(ref int iterations, ref double value, ref double ratio, ref double timestamp)
                        {
                                iterations = Iterations;
                                value = dev;
                                ratio = CachedRatio;
                                timestamp = LastTimestamp;
                                // When the gate is closed, the caller gets the cached values
                                // unchanged and nothing is recomputed.
                                if (PrimarySource != Ԯ.ݩ.ݫ)
                                        return;
                                // The gate closes before the computation runs, so it stays closed
                                // whether or not the chosen method changes anything.
                                PrimarySource = Ԯ.ݩ.ݪ;
                                // A setting outside 0, 1, 2, 10 and 11 runs no method, and the
                                // cached values are written back unchanged.
                                switch (ݿ.ClockController.ClockCalculationSetting.Value)
                                {
                                        case (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e)0:
                                                ComputeMultiplier(ref iterations, ref value, ref ratio, ref timestamp);
                                                break;
                                        case (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e)1:
                                                AdjustCounter(ref iterations, ref value, ref ratio, ref timestamp);
                                                break;
                                        case (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e)2:
                                                NormalizeCount(ref iterations, ref value, ref ratio, ref timestamp);
                                                break;
                                        // Settings 10 and 11 update only the iteration count;
                                        // value, ratio and timestamp keep their cached values.
                                        case (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e)10:
                                                QueryTimerInfo(ref iterations);
                                                break;
                                        case (NHC_DEFINITION.__nf4bcdde48f45ac7f1634de1c.__n64afc2b5d714a05cd1d5183e)11:
                                                QueryCounterInfo(ref iterations);
                                                break;
                                }

                                // Whatever the chosen method left in the outputs becomes the new
                                // cache for later calls.
                                Iterations = iterations;
                                dev = value;
                                CachedRatio = ratio;
                                LastTimestamp = timestamp;
                        }

                        /// <summary>
                        /// Returns the cached value, ratio and timestamp, and recomputes them once
                        /// while SecondarySource is open. Returns false when the gate is already
                        /// closed, even though the outputs still hold the cached values.
                        /// </summary>
                        public static bool TryCommitState(ref double value, ref double ratio, ref double timestamp)
                        {
                                value = dev;
                                ratio = CachedRatio;
                                timestamp = LastTimestamp;
                                if (SecondarySource != Ԯ.ݩ.ݫ)
                                        return false;
                                // Closed before the attempt, so a failed calculation is not
                                // retried until ResetModes reopens the gate.
                                SecondarySource = Ԯ.ݩ.ݪ;
                                bool succeeded = TryCalculateRatio(ref value, ref ratio, ref timestamp);
                                if (succeeded)
                                {
                                        // On success the ratio is passed through ComputeElapsed
                                        // before it is cached; on failure the cache keeps its
                                        // earlier values.
                                        ݿ.ClockController.ClockSource.ComputeElapsed(ref ratio);
                                        CachedRatio = ratio;
                                        dev = value;
                                        LastTimestamp = timestamp;
                                }

                                return succeeded;
                        }

                        /// <summary>
                        /// Reads raw values from the decoder on channel -1 and decodes them through
                        /// the performance section.
                        /// </summary>
                        private static bool TryComputeValues(ref double ratio, ref double timestamp)
                        {
                                int channel = -1;
                                if (ݿ.ConfigRoot.Performance.HasVoltageControl)
                                {
                                        uint first = 0;
                                        uint second = 0;
                                        // With voltage control, a pair is read: the first value is
                                        // decoded as the multiplier into ratio, the second as
                                        // voltage into timestamp.
                                        if (!ݿ.Codecs.Decoder.ReadPair(channel, ref first, ref second))
                                                return false;
                                        ratio = ݿ.ConfigRoot.CpuSection.Performance.Multiplier.Decode(first);
                                        timestamp = ݿ.ConfigRoot.CpuSection.Performance.Voltage.Decode(second);
                                        return true;
                                }

                                // Without voltage control only ratio is set, and timestamp keeps
                                // the value the caller passed in.
                                uint single = 0;
                                if (!ݿ.Codecs.Decoder.ReadSingle(channel, ref single))
                                        return false;
                                ratio = ݿ.ConfigRoot.CpuSection.Performance.Multiplier.Decode(single);
                                return true;
                        }

                }

        }

}
