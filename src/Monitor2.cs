using System;
using System.Runtime.InteropServices;
using BatteryStatus = NHC_DEFINITION.PowerTypes.BatteryStatus;
using PowerSource = NHC_DEFINITION.Power.PowerSource;

namespace DORDEREX
{
    /// <summary>
    /// The power source (AC/DC) and a battery snapshot, read from GetSystemPowerStatus and
    /// CallNtPowerInformation(SystemBatteryState). Each refresh replaces the snapshot as a whole,
    /// so a reader never sees a half-filled one.
    /// </summary>
    public static class Monitor2
    {
        private static PowerSource currentMode = PowerSource.Unknown;
        private static BatteryStatus snapshot = null;

        public static PowerSource CurrentMode
        {
            get
            {
                return Monitor2.currentMode;
            }
        }

        /// <summary>
        /// Null until the first refresh.
        /// </summary>
        public static BatteryStatus Snapshot
        {
            get
            {
                return Monitor2.snapshot;
            }
        }

        public static void Initialize()
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += (sender, e) => PowerModeHandler.HandlePowerMode(e.Mode);
            Monitor2.ForceRefresh();
        }

        /// <summary>
        /// After a resume the battery may have changed: the old state is dropped before reading.
        /// </summary>
        public static void ResetAndRefresh()
        {
            Monitor2.currentMode = PowerSource.Unknown;
            Monitor2.snapshot = null;
            Monitor2.ForceRefresh();
        }

        public static void ForceRefresh()
        {
            BatteryStatus status = new BatteryStatus();
            NativeMethods.Battery.SystemPowerStatus power;
            NativeMethods.Battery.SystemBatteryState battery;
            if (NativeMethods.Battery.GetSystemPowerStatus(out power))
            {
                // ACLineStatus is 0 offline, 1 online, 255 unknown.
                Monitor2.currentMode = power.ACLineStatus == 1 ? PowerSource.AC : (power.ACLineStatus == 0 ? PowerSource.DC : PowerSource.Unknown);
                if (NativeMethods.Battery.CallNtPowerInformation(NativeMethods.Battery.SystemBatteryStateLevel, IntPtr.Zero, 0u, out battery, (uint)Marshal.SizeOf(typeof(NativeMethods.Battery.SystemBatteryState))) == 0u)
                {
                    status.HasNoBattery = !battery.BatteryPresent;
                    status.ChargePercent = power.BatteryLifePercent;
                    status.RemainingTime = power.BatteryLifeTime;
                    status.FullChargeCapacity = battery.MaxCapacity;
                    status.RemainingCapacity = battery.RemainingCapacity;
                    status.Rate = battery.Rate;
                    status.StatusFlags = (battery.AcOnLine ? 1u : 0u) | (battery.Discharging ? 2u : 0u) | (battery.Charging ? 4u : 0u);
                    status.IsInitialized = true;
                }
            }
            Monitor2.snapshot = status;
        }

        /// <summary>
        /// Module 0x06: the power source and the battery snapshot.
        /// </summary>
        public static class MonitorHandler
        {
            public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
            {
                switch (command)
                {
                    case Bridges.MenuCommand.GetPowerSource:
                        value = Monitor2.CurrentMode;
                        return true;
                    case Bridges.MenuCommand.GetBatteryStatus:
                        value = Monitor2.Snapshot;
                        return true;
                }
                return false;
            }
        }
    }
}
