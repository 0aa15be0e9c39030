/*
 * Builds a static list of monitoring sensors for the processor, ACPI devices, battery and memory.
 * It saves each sensor's display settings under "Monitoring" in Application.SettingsStore, and it
 * answers bridge calls for the list, the flags and live readings. Start clears `sensors` and the
 * parallel `sources` list and refills them in a fixed order. Each entry's Index is its position in
 * `sensors`, and UpdateSensorEntry and SaveSensor look entries up by that number. Visible sensors
 * load validated settings; the rest are marked Unavailable and get a null source. ValidateEnabled
 * keeps the global enabled flag false whenever no sensor is Enabled.
 */
using System;
using System.Collections.Generic;
using Appearance = NHC_DEFINITION.MonitoringTypes.Appearance;
using BatteryStatus = NHC_DEFINITION.PowerTypes.BatteryStatus;
using MemoryStatusEx = NativeMethods.Kernel32.MemoryStatusEx;
using SensorEntry = NHC_DEFINITION.MonitoringTypes.SensorEntry;
using SensorId = NHC_DEFINITION.MonitoringTypes.SensorId;
using SensorState = NHC_DEFINITION.MonitoringTypes.SensorState;
using ValueRange = NHC_DEFINITION.MonitoringTypes.ValueRange;
using WindowPlacement = NHC_DEFINITION.MonitoringTypes.WindowPlacement;

namespace DORDEREX
{
    /// <summary>
    /// Holds only static state, so every caller shares one sensor list and one enabled flag for the
    /// process.
    /// </summary>
    public class SensorMonitor
    {
        public class CpuReadings
        {
            /// <summary>
            /// Uses the configured MaximumClock only when the config is loaded, the string is
            /// non-null, it is not "0", and it parses as a double. Every other path, including a
            /// failed parse, falls back to Hardware.Cpu2.ClockMhz.
            /// </summary>
            public static double ClockSpeed
            {
                get
                {
                    if (Hardware.ConfigRoot.IsLoaded)
                    {
                        if (Hardware.ConfigRoot.Processor.MaximumClock != null)
                        {
                            if (Hardware.ConfigRoot.Processor.MaximumClock != "0")
                            {
                                bool parsed = false;
                                double clock = Common.Conversions.Numbers.ParseDouble(Hardware.ConfigRoot.Processor.MaximumClock, ref parsed);
                                if (parsed)
                                {
                                    return clock;
                                }
                                return Hardware.Cpu2.ClockMhz;
                            }
                        }
                    }
                    return Hardware.Cpu2.ClockMhz;
                }
            }

            /// <summary>
            /// double.MinValue marks the value as not yet computed, so putting it back makes the
            /// next MultiplierValue read decode again.
            /// </summary>
            public static double CachedMultiplier = double.MinValue;

            /// <summary>
            /// Decodes Limits.MaximumMultiplier once while Performance.Loaded is true and returns
            /// the cached value after that. It returns 0.0 while not loaded and leaves the cache
            /// untouched.
            /// </summary>
            public static double MultiplierValue
            {
                get
                {
                    if (Hardware.ConfigRoot.Performance.Loaded)
                    {
                        if (CachedMultiplier == double.MinValue)
                        {
                            CachedMultiplier = Hardware.ConfigRoot.CpuSection.Performance.Multiplier.Decode(Hardware.ConfigRoot.Limits.MaximumMultiplier);
                        }
                        return CachedMultiplier;
                    }
                    return 0.0;
                }
            }

            /// <summary>
            /// Same not-yet-computed sentinel as CachedMultiplier, used for the voltage maximum.
            /// </summary>
            private static double cachedVoltage = double.MinValue;

            /// <summary>
            /// Decoded and cached like MultiplierValue, but gated on HasVoltageControl instead of
            /// Performance.Loaded.
            /// </summary>
            public static double VoltageValue
            {
                get
                {
                    if (Hardware.ConfigRoot.Performance.HasVoltageControl)
                    {
                        if (cachedVoltage == double.MinValue)
                        {
                            cachedVoltage = Hardware.ConfigRoot.CpuSection.Performance.Voltage.Decode(Hardware.ConfigRoot.Limits.MaximumVoltage);
                        }
                        return cachedVoltage;
                    }
                    return 0.0;
                }
            }

            private static double cachedPower = double.MinValue;

            /// <summary>
            /// Takes the largest BasePower in the performance table, divides it by 1000 and rounds
            /// to two decimals, then caches the result. Entries 15000 and 25000 give 25.0. An empty
            /// table caches 0.0. The search starts from 0.0, so negative entries never win.
            /// </summary>
            public static double PowerValue
            {
                get
                {
                    if (Hardware.ConfigRoot.Performance.Loaded)
                    {
                        if (cachedPower == double.MinValue)
                        {
                            cachedPower = 0.0;
                            for (int i = 0; i < Hardware.ConfigRoot.Processor.Performance.Table.Entries.Count; i++)
                            {
                                if (cachedPower < Hardware.ConfigRoot.Processor.Performance.Table.Entries[i].BasePower)
                                {
                                    cachedPower = Hardware.ConfigRoot.Processor.Performance.Table.Entries[i].BasePower;
                                }
                            }
                            cachedPower = Math.Round(cachedPower / 1000.0, 2);
                        }
                        return cachedPower;
                    }
                    return 0.0;
                }
            }
        }

        /// <summary>
        /// Each property takes a fresh Monitor2.Snapshot and treats a null or uninitialized
        /// snapshot as having no data.
        /// </summary>
        private class BatteryReadings
        {
            public static double cachedCapacity = double.MinValue;

            /// <summary>
            /// Caches FullChargeCapacity / 1000 rounded to two places on the first read with a
            /// battery; 45230 gives 45.23. When HasNoBattery is set it returns 0.0 without filling
            /// the cache, so a later read can still fill it.
            /// </summary>
            public static double BatteryCapacity
            {
                get
                {
                    BatteryStatus status = Monitor2.Snapshot;
                    if (status != null && status.IsInitialized)
                    {
                        if (status.HasNoBattery)
                        {
                            return 0.0;
                        }
                        if (cachedCapacity == double.MinValue)
                        {
                            cachedCapacity = Math.Round(status.FullChargeCapacity / 1000.0, 2);
                        }
                        return cachedCapacity;
                    }
                    return 0.0;
                }
            }

            public static bool IsCharging
            {
                get
                {
                    BatteryStatus status = Monitor2.Snapshot;
                    // A ChargePercent of exactly 255 makes this false even when the snapshot is
                    // initialized.
                    return status != null && status.IsInitialized && status.ChargePercent != 255;
                }
            }

            public static bool HasCapacityReading
            {
                get
                {
                    BatteryStatus status = Monitor2.Snapshot;
                    // Also needs a non-zero RemainingCapacity, so a present battery reporting 0
                    // hides the Capacity sensor.
                    return status != null && status.IsInitialized && !status.HasNoBattery && status.RemainingCapacity != 0u;
                }
            }

            public static bool IsDischarging
            {
                get
                {
                    BatteryStatus status = Monitor2.Snapshot;
                    return status != null && status.IsInitialized && !status.HasNoBattery;
                }
            }

            public static bool IsBatteryPresent
            {
                get
                {
                    BatteryStatus status = Monitor2.Snapshot;
                    return status != null && status.IsInitialized;
                }
            }
        }

        /// <summary>
        /// Only Extended changes what Start does, by adding a NotifyHost(true) call. Normal and
        /// Restart run the same steps.
        /// </summary>
        public enum StartMode
        {
            Normal,
            Restart,
            Extended
        }

        private static bool started = false;
        /// <summary>
        /// Parallel to `sensors` index for index. A null element means that sensor's settings are
        /// never saved.
        /// </summary>
        private static List<SensorSource> sources = new List<SensorSource>(0);

        public delegate bool AvailabilityCallback();

        /// <summary>
        /// Static initializers run in textual order, so this delegate exists before readyProbe
        /// captures it below.
        /// </summary>
        public static AvailabilityCallback availabilityProbe = new AvailabilityCallback(IsPowerSettingEnabled);

        public delegate bool ReadyCallback();

        /// <summary>
        /// Binds to the Invoke of the delegate object held at initialization. Assigning a new
        /// availabilityProbe later does not change what readyProbe calls. The same holds for
        /// activeProbe and readyProbe.
        /// </summary>
        public static ReadyCallback readyProbe = new ReadyCallback(availabilityProbe.Invoke);

        public delegate bool ActiveCallback();

        public static ActiveCallback activeProbe = new ActiveCallback(readyProbe.Invoke);

        public static bool IsInitialized
        {
            get
            {
                return SensorMonitor.started;
            }
        }

        private static bool IsPowerSettingEnabled()
        {
            return PowerSettings.enabledReader();
        }

        private static bool cpuSensorsReady = false;
        public static bool CpuSensorsReady
        {
            get
            {
                return SensorMonitor.cpuSensorsReady;
            }
        }

        /// <summary>
        /// Must run before the Add*Sensors calls in Start, because AddSensor reads cpuSensorsReady
        /// to decide whether a sensor loads settings or is marked Unavailable.
        /// </summary>
        private static void UpdateCpuSensorsReady()
        {
            SensorMonitor.cpuSensorsReady = SensorMonitor.activeProbe();
        }

        private static bool enabled = false;
        /// <summary>
        /// The setter only acts on a real change. ValidateEnabled may turn the flag straight back
        /// off, so enabling with no Enabled sensor ends with false being written both inside
        /// ValidateEnabled and here.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                return SensorMonitor.enabled;
            }
            set
            {
                if (SensorMonitor.enabled != value)
                {
                    SensorMonitor.enabled = value;
                    SensorMonitor.ValidateEnabled();
                    NotifyHost();
                    Application.SettingsStore.WriteBool("Monitoring", null, "Enabled", SensorMonitor.enabled, Application.SettingsStore.WriteMode.Cached);
                }
            }
        }
        /// <summary>
        /// Callers get the live list itself, not a copy, and an entry's position matches its Index.
        /// </summary>
        private static List<SensorEntry> sensors = new List<SensorEntry>(0);
        public static List<SensorEntry> Sensors
        {
            get
            {
                return SensorMonitor.sensors;
            }
        }

        /// <summary>
        /// These are the stored key names, and they line up slot for slot with defaultSettings,
        /// IsValidSettings, ReadSensorSettings and SaveSensor. Renaming or reordering any key
        /// breaks the link to values already stored.
        /// </summary>
        private static readonly string[] settingKeys = new string[] { "Enabled", "Apparance", "Zoom", "Refresh", "Window", "WindowAlpha", "WindowPosition", "PositionLocked", "PositionX", "PositionY", "TextColor", "BackColor", "Resolution", "ChartColor", "ChartAlpha", "ChartWidth", "ChartHeigth", "HideLegend", "HideCurrentValue" };
        private const int LowerBound = 1;
        private const int UpperBound = 10;
        /// <summary>
        /// Shared defaults for all sensors. ReadSensorSettings overwrites slot 0 before each read,
        /// and slots 8 and 9 equal int.MinValue, which passes the position range checks.
        /// </summary>
        private static double[] defaultSettings = new double[19] { 0.0, 1.0, 1.0, 1.0, 0.0, 1.0, 1.0, 0.0, -2147483648.0, -2147483648.0, 16777215.0, 0.0, 40.0, 3329330.0, 0.5, 600.0, 200.0, 0.0, 0.0 };
        /// <summary>
        /// XmlPath holds the sensor group and XmlName holds the sensor name. SaveSensor writes
        /// under them in the same layout that ReadSensorSettings reads.
        /// </summary>
        private class SensorSource
        {
            public string XmlName;
            public string XmlPath;

            public SensorSource(string _xml_name, string _xml_path)
            {
                this.XmlName = _xml_name;
                this.XmlPath = _xml_path;
            }
        }

        /// <summary>
        /// Replaces the entry at entry.Index, which must be a valid position or the List indexer
        /// throws. The setters on sensors[...] fields show that SensorEntry is a reference type. So
        /// with keepPosition the passed object itself gets the old PositionX/PositionY. The host is
        /// notified when forced or when the update switched monitoring off, and the entry is then
        /// saved.
        /// </summary>
        public static void UpdateSensorEntry(SensorEntry entry, bool keepPosition, bool forceNotify)
        {
            if (keepPosition)
            {
                // Both old coordinates are read before the slot is overwritten, because afterwards
                // the list holds the new entry.
                int positionX = SensorMonitor.sensors[entry.Index].PositionX;
                int positionY = SensorMonitor.sensors[entry.Index].PositionY;
                SensorMonitor.sensors[entry.Index] = entry;
                SensorMonitor.sensors[entry.Index].PositionX = positionX;
                SensorMonitor.sensors[entry.Index].PositionY = positionY;
            }
            else
            {
                SensorMonitor.sensors[entry.Index] = entry;
            }
            // Returns false only when this call has just turned monitoring off because no sensor
            // is Enabled.
            bool valid = SensorMonitor.ValidateEnabled();
            if (forceNotify || !valid)
            {
                SensorMonitor.NotifyHost();
            }
            SensorMonitor.SaveSensor(entry.Index, entry);
        }

        public static void Start()
        {
            SensorMonitor.Start(StartMode.Normal);
        }

        /// <summary>
        /// `started` stays false while the lists are rebuilt, so IsInitialized reports false until
        /// every Add* call has finished.
        /// </summary>
        public static void Start(StartMode mode)
        {
            SensorMonitor.started = false;
            SensorMonitor.UpdateCpuSensorsReady();
            // Reads the enabled flag from the store, defaulting to false, before sensors exist.
            // ValidateEnabled below can still override it.
            SensorMonitor.enabled = Application.SettingsStore.ReadBool("Monitoring", null, "Enabled", false, Application.SettingsStore.ReadMode.Cached);
            // sources is cleared with sensors, so SaveSensor's sources[index] is this build's.
            SensorMonitor.sensors.Clear();
            SensorMonitor.sources.Clear();
            // The call order fixes indices: seven processor sensors come first, then one per ACPI
            // value, then four battery and three memory sensors. Battery and memory indices
            // therefore shift with the ACPI count.
            SensorMonitor.AddProcessorSensors();
            SensorMonitor.AddAcpiSensors();
            SensorMonitor.AddBatterySensors();
            SensorMonitor.AddMemorySensors();
            // Runs after all sensors are built, so a stored enabled=true with no Enabled sensor is
            // switched off and saved.
            SensorMonitor.ValidateEnabled();
            if (mode == StartMode.Extended)
            {
                NotifyHost(true);
            }
            SensorMonitor.started = true;
        }

        public static void Restart()
        {
            SensorMonitor.Start(StartMode.Restart);
        }

        public static void NotifyHost()
        {
            NotifyHost(false);
        }

        /// <summary>
        /// Sends the flag through the event queue when HookController.IsService is set, and through
        /// the hook bridge otherwise.
        /// </summary>
        public static void NotifyHost(bool flag)
        {
            if (HookController.IsService)
            {
                Bridges.ScriptBridge.Queues.QueueOps.EventQueue.BoolEnqueuer.EnqueueFlag(flag);
            }
            else
            {
                Bridges.HookBridge.Commands.Actions.FlagActions.SetFlag(flag);
            }
        }

        private static void AddProcessorSensors()
        {
            // cpuSensorsReady is forced false around the clock sensor only, so ProcessorClock
            // always loads its settings and gets a source. When the flag is true, every sensor
            // added later becomes Unavailable.
            bool ready = SensorMonitor.cpuSensorsReady;
            SensorMonitor.cpuSensorsReady = false;
            AddSensor(SensorId.ProcessorClock, true, "Processor", "Clock", ValueRange.Positive, 0.0, (CpuReadings.ClockSpeed), true);
            SensorMonitor.cpuSensorsReady = ready;
            AddSensor(SensorId.ProcessorLoad, true, "Processor", "Load", ValueRange.Positive, 0.0, 100.0);
            // When Performance.Loaded is false the sensor is hidden. When it is loaded but the
            // multiplier decodes to 0, AddSensor's reset gives it a 0..1 range.
            AddSensor(SensorId.ProcessorMultiplier, Hardware.ConfigRoot.Performance.Loaded, "Processor", "Multiplier", ValueRange.Positive, 0.0, (CpuReadings.MultiplierValue));
            AddSensor(SensorId.ProcessorVoltage, Hardware.ConfigRoot.Performance.HasVoltageControl, "Processor", "Voltage", ValueRange.Positive, 0.0, (CpuReadings.VoltageValue));
            AddSensor(SensorId.ProcessorPower, Hardware.ConfigRoot.Performance.Loaded, "Processor", "Power", ValueRange.Positive, 0.0, (CpuReadings.PowerValue));
            AddSensor(SensorId.ProcessorCoreTemperature, Hardware.Codecs.SensorReader.IsEnabled, "Processor", "CoreTemperature", ValueRange.Positive, 0.0, 80.0);
            AddSensor(SensorId.ProcessorAcpiTemperature, Hardware.Codecs.SensorReader.IsAvailable, "Processor", "AcpiTemperature", ValueRange.Positive, 0.0, 80.0);
        }

        private static void AddBatterySensors()
        {
            AddSensor(SensorId.BatteryCharge, (BatteryReadings.IsCharging), "Battery", "Charge", ValueRange.Positive, 0.0, 100.0);
            AddSensor(SensorId.BatteryCapacity, (BatteryReadings.HasCapacityReading), "Battery", "Capacity", ValueRange.Positive, 0.0, (BatteryReadings.BatteryCapacity));
            // Signed lets a later range include negative values, but the sensor is created with
            // 0..1.
            AddSensor(SensorId.BatteryRate, (BatteryReadings.IsDischarging), "Battery", "Rate", ValueRange.Signed, 0.0, 1.0);
            AddSensor(SensorId.BatteryRuntime, (BatteryReadings.IsBatteryPresent), "Battery", "Runtime", ValueRange.Positive, 0.0, 1.0);
        }

        /// <summary>
        /// Adds nothing unless ACPI is initialized and the device list exists. Devices that are
        /// disabled, unmonitored or have no Values are skipped. Each remaining value gets one
        /// sensor named device and value joined by "_", so device "D" with value "V" becomes "D_V".
        /// Its i and j are stored for ReadAcpiValue.
        /// </summary>
        private static void AddAcpiSensors()
        {
            if (!Interop.Acpi.IsInitialized || Interop.Acpi.AcpiDevice.Devices == null)
            {
                return;
            }
            int i;
            for (i = 0; i < Interop.Acpi.AcpiDevice.Devices.Count; i++)
            {
                if (!Interop.Acpi.AcpiDevice.Devices[i].IsEnabled || !Interop.Acpi.AcpiDevice.Devices[i].IsMonitored || Interop.Acpi.AcpiDevice.Devices[i].Values == null)
                {
                    continue;
                }
                for (int j = 0; j < Interop.Acpi.AcpiDevice.Devices[i].Values.Length; j++)
                {
                    string sensorName = (Interop.Acpi.AcpiDevice.Devices[i].Name + "_" + Interop.Acpi.AcpiDevice.Devices[i].Values[j].Name);
                    SensorMonitor.AddSensor(SensorId.AcpiValue, (Interop.Acpi.IsEnabled), "ACPI", (sensorName), ValueRange.Signed, 0.0, 1.0, false, i, j);
                }
            }
        }

        /// <summary>
        /// The maxima are the totals at Start time, passed through RoundToMegabytes.
        /// ReadSystemValue later reports the matching available amount with the same rounding.
        /// </summary>
        private static void AddMemorySensors()
        {
            MemoryStatusEx status;
            ulong totalPhysical,
                totalVirtual,
                totalPageFile;
            status = SystemInfo2.ReadMemoryStatus();
            totalPhysical = SystemInfo2.RoundToMegabytes(status.TotalPhys);
            totalVirtual = SystemInfo2.RoundToMegabytes(status.TotalVirtual);
            totalPageFile = SystemInfo2.RoundToMegabytes(status.TotalPageFile);
            AddSensor(SensorId.FreePhysicalMemory, true, "SystemStatus", "FreePhysicalMemory", ValueRange.Positive, 0.0, (double)(totalPhysical));
            AddSensor(SensorId.FreeVirtualMemory, true, "SystemStatus", "FreeVirtualMemory", ValueRange.Positive, 0.0, (double)(totalVirtual));
            AddSensor(SensorId.FreePagingFileMemory, true, "SystemStatus", "FreePagingFileMemory", ValueRange.Positive, 0.0, (double)(totalPageFile));
        }

        /// <summary>
        /// Returns true when monitoring is off or at least one sensor is Enabled. Otherwise it
        /// clears the flag, saves that, and returns false.
        /// </summary>
        private static bool ValidateEnabled()
        {
            if (SensorMonitor.enabled)
            {
                while (SensorMonitor.HasEnabledSensor())
                {
                    return true;
                }
                SensorMonitor.enabled = false;
                Application.SettingsStore.WriteBool("Monitoring", null, "Enabled", SensorMonitor.enabled, Application.SettingsStore.WriteMode.Cached);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Linear scan for any Enabled state; an empty list returns false.
        /// </summary>
        private static bool HasEnabledSensor()
        {
            int index = 0;
            while (index < sensors.Count && sensors[index].State != SensorState.Enabled)
            {
                index++;
            }
            if (index == sensors.Count)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For visible sensors, the range is reset to 0..1 when both bounds are zero, max is below
        /// min, max is negative, or a Positive range has a negative min. The negated comparisons
        /// also catch NaN: a NaN maximum makes !(maximum &gt;= minimum) true. Hidden sensors keep
        /// their bounds as given.
        /// </summary>
        private static void AddSensor(SensorId id, bool _visible, string _group, string _name, ValueRange range, double minimum, double maximum, bool enabledByDefault = false, int deviceIndex = -1, int valueIndex = -1)
        {
            if (_visible)
            {
                if ((minimum == 0.0 && maximum == 0.0) || !(maximum >= minimum) || !(maximum >= 0.0) || (range == ValueRange.Positive && !(minimum >= 0.0)))
                {
                    minimum = 0.0;
                    maximum = 1.0;
                }
            }
            SensorEntry entry = new SensorEntry();
            entry.Id = id;
            entry.Minimum = minimum;
            entry.Maximum = maximum;
            // Count before the Add below, so Index equals the entry's position in the list.
            entry.Index = SensorMonitor.sensors.Count;
            entry.DeviceIndex = deviceIndex;
            entry.ValueIndex = valueIndex;
            SensorSource item = null;
            // Settings are read only for visible sensors while cpuSensorsReady is false. Every
            // other entry gets Unavailable and a null source, and SaveSensor then skips it.
            if (_visible && !SensorMonitor.cpuSensorsReady)
            {
                SensorMonitor.ReadSensorSettings(_group, _name, enabledByDefault, ref entry.State, ref entry.Appearance, ref entry.Zoom, ref entry.Refresh, ref entry.ShowWindow, ref entry.WindowAlpha, ref entry.WindowPosition, ref entry.PositionLocked, ref entry.PositionX, ref entry.PositionY, ref entry.TextColor, ref entry.BackColor, ref entry.Resolution, ref entry.ChartColor, ref entry.ChartAlpha, ref entry.ChartWidth, ref entry.ChartHeight, ref entry.HideLegend, ref entry.HideCurrentValue);
                item = new SensorSource(_name, _group);
            }
            else
            {
                entry.State = SensorState.Unavailable;
            }
            SensorMonitor.sensors.Add(entry);
            SensorMonitor.sources.Add(item);
        }

        /// <summary>
        /// The group arrives as `choice` and becomes the section path; the sensor name arrives as
        /// `subgroup` and becomes the key set. All 19 values are read at once. If any slot fails
        /// validation, the whole set is replaced by the defaults and written back.
        /// </summary>
        private static void ReadSensorSettings(string choice, string subgroup, bool enabledByDefault, ref SensorState state, ref Appearance appearance, ref double zoom, ref int refresh, ref bool showWindow, ref double windowAlpha, ref WindowPlacement windowPosition, ref bool positionLocked, ref int positionX, ref int positionY, ref uint textColor, ref uint backColor, ref int resolution, ref uint chartColor, ref double chartAlpha, ref int chartWidth, ref int chartHeight, ref bool hideLegend, ref bool hideCurrentValue)
        {
            // Mutates the shared defaults array, so the defaults written below carry this sensor's
            // enabled-by-default value.
            SensorMonitor.defaultSettings[0] = enabledByDefault ? 1.0 : 0.0;
            double[] values = Application.SettingsStore.ReadDouble("Monitoring", new string[1] { choice }, subgroup, SensorMonitor.defaultSettings, SensorMonitor.settingKeys, Application.SettingsStore.ReadMode.Cached);
            if (!SensorMonitor.IsValidSettings(values))
            {
                // Points at the shared array itself; this method only reads from it afterwards.
                values = SensorMonitor.defaultSettings;
                Application.SettingsStore.WriteDouble("Monitoring", new string[1] { choice }, subgroup, values, SensorMonitor.settingKeys, Application.SettingsStore.WriteMode.Cached);
            }
            state = ((values[0] == 0.0) ? SensorState.Disabled : SensorState.Enabled);
            appearance = ((values[1] == 0.0) ? Appearance.Text : Appearance.Chart);
            zoom = values[2];
            // Validation checks only the range here, so the cast truncates a stored 2.7 to 2.
            refresh = (int)values[3];
            showWindow = Common.BoolConvert.FromInt((int)values[4]);
            windowAlpha = values[5];
            // Values 0 through 2 pass validation, and a fractional 1.5 truncates to placement 1.
            windowPosition = (WindowPlacement)(int)values[6];
            positionLocked = Common.BoolConvert.FromInt((int)values[7]);
            positionX = (int)values[8];
            positionY = (int)values[9];
            // Sets the top byte to 0xFF. SaveSensor masks it away with & 0xFFFFFF, so stored
            // values stay within 0..16777215 as IsValidSettings requires.
            textColor = (uint)values[10] | 0xFF000000;
            backColor = (uint)values[11] | 0xFF000000;
            resolution = (int)values[12];
            chartColor = (uint)values[13] | 0xFF000000;
            chartAlpha = values[14];
            chartWidth = (int)values[15];
            chartHeight = (int)values[16];
            hideLegend = Common.BoolConvert.FromInt((int)values[17]);
            hideCurrentValue = Common.BoolConvert.FromInt((int)values[18]);
        }

        /// <summary>
        /// Every slot must pass; one failure rejects the whole array. Each check also rejects NaN,
        /// through either a != test or a negated comparison. Zoom must be 0.1..4.0 in 0.1 steps,
        /// and rounding to six places absorbs binary error: 1.3*10 passes as 13, while 1.25 gives
        /// 12.5 and fails.
        /// </summary>
        private static bool IsValidSettings(double[] array)
        {
            if (array[0] != 0.0 && array[0] != 1.0)
            {
                return false;
            }
            if (array[1] != 0.0 && array[1] != 1.0)
            {
                return false;
            }
            if (!(array[2] >= 0.1) || (array[2]) > 4.0 || (Math.Round(array[2] * 10.0, 6) % 1.0) != 0.0)
            {
                return false;
            }
            if ((array[3]) < 1.0 || !(array[3] <= 65535.0))
            {
                return false;
            }
            if (array[4] != 0.0 && array[4] != 1.0)
            {
                return false;
            }
            // Alpha must be 0.05..1.0 in steps of 0.05. 0.35 gives 35 after rounding and passes;
            // 0.33 gives 33, leaving remainder 3, and fails.
            if (!(array[5] >= 0.05) || (array[5]) > 1.0 || (Math.Round(array[5] * 100.0, 6) % 5.0) != 0.0)
            {
                return false;
            }
            if ((array[6]) < 0.0 || !(array[6] <= 2.0))
            {
                return false;
            }
            if (array[7] != 0.0 && array[7] != 1.0)
            {
                return false;
            }
            if (!(array[8] >= -2147483648.0) || !(array[8] <= 2147483647.0))
            {
                return false;
            }
            if ((array[9]) < -2147483648.0 || !(array[9] <= 2147483647.0))
            {
                return false;
            }
            if ((array[10]) < 0.0 || !(array[10] <= 16777215.0))
            {
                return false;
            }
            if (!(array[11] >= 0.0) || (array[11]) > 16777215.0)
            {
                return false;
            }
            // Resolution must be a whole number from 1 to 1000. 40 gives 400 % 10 = 0 and passes;
            // 40.5 gives 405 % 10 = 5 and fails. This check does not round first.
            if ((array[12]) < 1.0 || (array[12]) > 1000.0 || (array[12] * 10.0 % 10.0) != 0.0)
            {
                return false;
            }
            if ((array[13]) < 0.0 || !(array[13] <= 16777215.0))
            {
                return false;
            }
            if ((array[14]) < 0.05 || (array[14]) > 1.0 || (Math.Round(array[14] * 100.0, 6) % 5.0) != 0.0)
            {
                return false;
            }
            // Chart width and height must each lie in 10..1000, and fractions are allowed here.
            if ((array[15]) < 10.0 || !(array[15] <= 1000.0))
            {
                return false;
            }
            if ((array[16]) < 10.0 || !(array[16] <= 1000.0))
            {
                return false;
            }
            if (array[17] != 0.0 && array[17] != 1.0)
            {
                return false;
            }
            if (array[18] != 0.0 && array[18] != 1.0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes nothing for sensors with a null source, which are the Unavailable ones. The
        /// encoding mirrors ReadSensorSettings. Values are not validated here, so an out-of-range
        /// value is stored and then replaced by the defaults at the next Start.
        /// </summary>
        private static void SaveSensor(int index, SensorEntry entry)
        {
            if (SensorMonitor.sources[index] == null)
            {
                return;
            }
            string name = SensorMonitor.sources[index].XmlName;
            string path = SensorMonitor.sources[index].XmlPath;
            double[] values = new double[19];
            values[0] = ((entry.State == SensorState.Enabled) ? 1.0 : 0.0);
            values[1] = ((entry.Appearance == Appearance.Chart) ? 1.0 : 0.0);
            values[2] = entry.Zoom;
            values[3] = entry.Refresh;
            values[4] = ((entry.ShowWindow) ? 1.0 : 0.0);
            values[5] = entry.WindowAlpha;
            values[6] = (int)entry.WindowPosition;
            values[7] = Common.BoolConvert.ToNumber(entry.PositionLocked);
            values[8] = entry.PositionX;
            values[9] = entry.PositionY;
            values[10] = entry.TextColor & 16777215u;
            values[11] = entry.BackColor & 16777215u;
            values[12] = entry.Resolution;
            values[13] = entry.ChartColor & 16777215u;
            values[14] = entry.ChartAlpha;
            values[15] = entry.ChartWidth;
            values[16] = entry.ChartHeight;
            values[17] = Common.BoolConvert.ToNumber(entry.HideLegend);
            values[18] = Common.BoolConvert.ToNumber(entry.HideCurrentValue);
            Application.SettingsStore.WriteDouble("Monitoring", new string[1] { path }, name, values, SensorMonitor.settingKeys, Application.SettingsStore.WriteMode.Cached);
        }

        public static class PluginBridge
        {
            /// <summary>
            /// Returns true and sets result only for the four handled commands, and leaves result
            /// untouched otherwise. Menu102 hands out the live sensor list. GetSensorValue needs an
            /// object[] holding a boxed SensorId and two boxed ints, or the unboxing casts throw
            /// InvalidCastException.
            /// </summary>
            public static bool HandleCall(Bridges.MenuCommand command, object argument, ref object result)
            {
                switch (command)
                {
                    case Bridges.MenuCommand.Menu102:
                        result = DORDEREX.SensorMonitor.sensors;
                        break;
                    case Bridges.MenuCommand.GetCpuSensorsReady:
                        result = DORDEREX.SensorMonitor.CpuSensorsReady;
                        break;
                    case Bridges.MenuCommand.GetMonitoringEnabled:
                        result = DORDEREX.SensorMonitor.IsEnabled;
                        break;
                    case Bridges.MenuCommand.GetSensorValue:
                        {
                            object[] arguments = (object[])argument;
                            result = DORDEREX.SensorMonitor.PluginBridge.SensorValueResolver.GetSensorValue((SensorId)(arguments[0]), (int)(arguments[1]), (int)(arguments[2]));
                            break;
                        }
                    default:
                        return false;
                }
                return true;
            }

            /// <summary>
            /// State74 needs an object[] holding a SensorEntry and two bools, in
            /// UpdateSensorEntry's parameter order. SetMonitoringEnabled goes through the IsEnabled
            /// setter, so it validates, notifies and saves only on a change.
            /// </summary>
            public static bool HandleValue(Bridges.StateCommand command, object argument)
            {
                switch (command)
                {
                    case Bridges.StateCommand.State74:
                        {
                            object[] arguments = (object[])argument;
                            DORDEREX.SensorMonitor.UpdateSensorEntry((SensorEntry)(arguments[0]), (bool)(arguments[1]), (bool)(arguments[2]));
                            break;
                        }
                    case Bridges.StateCommand.SetMonitoringEnabled:
                        DORDEREX.SensorMonitor.IsEnabled = (bool)argument;
                        break;
                    default:
                        return false;
                }
                return true;
            }
            public class SensorValueResolver
            {
                /// <summary>
                /// Routes on the top byte of the id: 0x01000000 goes to processor, 0x02000000 to
                /// battery, 0x03000000 to ACPI and 0x04000000 to system. Any other value returns
                /// 0.0. The split at 0x02000000 only orders the comparisons; for example, top byte
                /// 0x03 takes the first branch and reaches ReadAcpiValue. Only ACPI uses the two
                /// indices.
                /// </summary>
                public static double GetSensorValue(SensorId id, int deviceIndex, int valueIndex)
                {
                    uint group = (uint)id & 4278190080u;
                    if (group > 33554432u)
                    {
                        if (group == 50331648u)
                        {
                            return SensorMonitor.PluginBridge.SensorValueResolver.ReadAcpiValue(id, (deviceIndex), (valueIndex));
                        }
                        if (group == 67108864u)
                        {
                            return SensorMonitor.PluginBridge.SensorValueResolver.ReadSystemValue(id);
                        }
                    }
                    else
                    {
                        if (group == 16777216u)
                        {
                            return SensorMonitor.PluginBridge.SensorValueResolver.ReadProcessorValue(id);
                        }
                        if (group == 33554432u)
                        {
                            return SensorMonitor.PluginBridge.SensorValueResolver.ReadBatteryValue(id);
                        }
                    }
                    return 0.0;
                }

                private static double ReadProcessorValue(SensorId id)
                {
                    switch (id)
                    {
                        case SensorId.ProcessorCoreTemperature:
                            {
                                return Hardware.Codecs.SensorReader.Peak();
                            }
                        case SensorId.ProcessorAcpiTemperature:
                            {
                                return Interop.BlockDecoder.CurrentTemperature;
                            }
                        // Encodes the current multiplier and scans the table. An exact
                        // MultiplierId match wins and stops the scan. An entry matching
                        // Limits.DefaultState sets a fallback that later matches may overwrite.
                        // Given entries {5: 12000, default 8: 20000}, state 5 returns 12.0 and
                        // state 9 returns 20.0. If neither is found, the table-wide PowerValue is
                        // used.
                        case SensorId.ProcessorPower:
                            {
                                double clock = 0.0;
                                double multiplier = 0.0;
                                double voltage = 0.0;
                                Hardware.ClockController.TryCommitState(ref clock, ref multiplier, ref voltage);
                                uint state = Hardware.ConfigRoot.CpuSection.Performance.Multiplier.Encode(multiplier);
                                double power = 0.0;
                                for (int i = 0; i < Hardware.ConfigRoot.Processor.Performance.Table.Entries.Count; i++)
                                {
                                    if (state == Hardware.ConfigRoot.Processor.Performance.Table.Entries[i].MultiplierId)
                                    {
                                        power = Math.Round(Hardware.ConfigRoot.Processor.Performance.Table.Entries[i].Power / 1000.0, 3);
                                        break;
                                    }
                                    if (Hardware.ConfigRoot.Processor.Performance.Table.Entries[i].MultiplierId == Hardware.ConfigRoot.Limits.DefaultState)
                                    {
                                        power = Math.Round(Hardware.ConfigRoot.Processor.Performance.Table.Entries[i].Power / 1000.0, 3);
                                    }
                                }
                                if (power == 0.0)
                                {
                                    power = CpuReadings.PowerValue;
                                }
                                return power;
                            }
                        case SensorId.ProcessorVoltage:
                            {
                                double clock = 0.0;
                                double multiplier = 0.0;
                                double voltage = 0.0;
                                Hardware.ClockController.TryCommitState(ref clock, ref multiplier, ref voltage);
                                return voltage;
                            }
                        case SensorId.ProcessorMultiplier:
                            {
                                double clock = 0.0;
                                double multiplier = 0.0;
                                double voltage = 0.0;
                                Hardware.ClockController.TryCommitState(ref clock, ref multiplier, ref voltage);
                                return multiplier;
                            }
                        case SensorId.ProcessorLoad:
                            {
                                return Hardware.SampleBuffer.Average;
                            }
                        case SensorId.ProcessorClock:
                            {
                                // SaveState fills an int clock, which is returned as a double; the
                                // other three outputs are ignored.
                                int clock = 0;
                                double second = 0.0;
                                double third = 0.0;
                                double fourth = 0.0;
                                Hardware.ClockController.SaveState(ref clock, ref second, ref third, ref fourth);
                                return clock;
                            }
                        default:
                            {
                                return 0.0;
                            }
                    }
                }

                private static double ReadBatteryValue(SensorId id)
                {
                    switch (id)
                    {
                        case SensorId.BatteryRuntime:
                            {
                                return Monitor2.Snapshot.RemainingTime;
                            }
                        case SensorId.BatteryRate:
                            {
                                // Returns 0.0 unless bit 2 or bit 4 of StatusFlags is set;
                                // otherwise it returns Rate / 1000.
                                if (((int)Monitor2.Snapshot.StatusFlags & 4) == 0 && ((int)Monitor2.Snapshot.StatusFlags & 2) == 0)
                                {
                                    return 0.0;
                                }
                                return Monitor2.Snapshot.Rate / 1000.0;
                            }
                        case SensorId.BatteryCharge:
                            {
                                return Monitor2.Snapshot.ChargePercent;
                            }
                        case SensorId.BatteryCapacity:
                            {
                                // Not rounded, unlike the BatteryCapacity maximum, which is
                                // rounded to two places.
                                return Monitor2.Snapshot.RemainingCapacity / 1000.0;
                            }
                    }
                    return 0.0;
                }

                private static double ReadAcpiValue(SensorId id, int deviceIndex, int valueIndex)
                {
                    double value = 0.0;
                    // Returns 0.0 whenever TryReadSample reports failure, whatever it left in
                    // value.
                    if (Interop.Acpi.AcpiDevice.BufferOps.TryReadSample(deviceIndex, valueIndex, ref value))
                    {
                        return value;
                    }
                    return 0.0;
                }

                /// <summary>
                /// Each call takes a fresh memory status and rounds the available amount the same
                /// way AddMemorySensors rounded the totals.
                /// </summary>
                private static double ReadSystemValue(SensorId id)
                {
                    switch (id)
                    {
                        case SensorId.FreePagingFileMemory:
                            {
                                MemoryStatusEx status = SystemInfo2.ReadMemoryStatus();
                                return SystemInfo2.RoundToMegabytes(status.AvailPageFile);
                            }
                        case SensorId.FreeVirtualMemory:
                            {
                                MemoryStatusEx status = SystemInfo2.ReadMemoryStatus();
                                return SystemInfo2.RoundToMegabytes(status.AvailVirtual);
                            }
                        case SensorId.FreePhysicalMemory:
                            {
                                MemoryStatusEx status = SystemInfo2.ReadMemoryStatus();
                                return SystemInfo2.RoundToMegabytes(status.AvailPhys);
                            }
                        default:
                            {
                                return 0.0;
                            }
                    }
                }
            }
        }
    }
}
