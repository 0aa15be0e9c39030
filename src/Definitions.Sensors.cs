using System;

namespace NHC_DEFINITION
{
    /// <summary>
    /// The sensor list SensorMonitor builds and hands to the host.
    /// </summary>
    public static class MonitoringTypes
    {
        /// <summary>
        /// The top byte is the sensor group: 0x01 processor, 0x02 battery, 0x03 ACPI, 0x04 system.
        /// The values fit an int, so a host may pass a plain number.
        /// </summary>
        public enum SensorId
        {
            ProcessorClock = 0x01000001, ProcessorLoad = 0x01000002, ProcessorMultiplier = 0x01000003, ProcessorVoltage = 0x01000004,
            ProcessorPower = 0x01000005, ProcessorCoreTemperature = 0x01000006, ProcessorAcpiTemperature = 0x01000007,
            BatteryCharge = 0x02000001, BatteryCapacity = 0x02000002, BatteryRate = 0x02000003, BatteryRuntime = 0x02000004,
            AcpiValue = 0x03000001,
            FreePhysicalMemory = 0x04000001, FreeVirtualMemory = 0x04000002, FreePagingFileMemory = 0x04000003
        }

        public enum SensorState { Enabled, Disabled, Unavailable }

        public enum Appearance { Text, Chart }

        public enum ValueRange { Positive, Signed }

        public enum WindowPlacement { Normal, TopMost, BottomMost }

        [Serializable]
        public class SensorEntry
        {
            public SensorId Id;
            public double Minimum;
            public double Maximum;
            public int Index;
            public int DeviceIndex;
            public int ValueIndex;
            public SensorState State;
            public Appearance Appearance;
            public double Zoom;
            public int Refresh;
            public bool ShowWindow;
            public double WindowAlpha;
            public WindowPlacement WindowPosition;
            public bool PositionLocked;
            public int PositionX;
            public int PositionY;
            public uint TextColor;
            public uint BackColor;
            public int Resolution;
            public uint ChartColor;
            public double ChartAlpha;
            public int ChartWidth;
            public int ChartHeight;
            public bool HideLegend;
            public bool HideCurrentValue;
        }
    }

    public static class PowerTypes
    {
        /// <summary>
        /// A battery snapshot. Capacities are in mWh, Rate in mW (negative while discharging),
        /// RemainingTime in seconds (-1 unknown), ChargePercent 0..100 (255 unknown).
        /// StatusFlags: 1 on line, 2 discharging, 4 charging.
        /// </summary>
        [Serializable]
        public class BatteryStatus
        {
            public bool IsInitialized;
            public bool HasNoBattery;
            public uint FullChargeCapacity;
            public uint RemainingCapacity;
            public int Rate;
            public int RemainingTime;
            public byte ChargePercent = 255;
            public uint StatusFlags;
        }
    }

    public static class Power
    {
        public enum PowerSource { AC, DC, Unknown }
    }
}
