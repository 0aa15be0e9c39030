using System.Threading;
using PowerSource = NHC_DEFINITION.Power.PowerSource;

namespace DORDEREX
{
    /// <summary>
    /// The background worker. It starts the hardware and brings ACPI up to its stored state
    /// once; then, once a cycle and under the guard, it drops the cached readings (clock, loads,
    /// core and ACPI temperature) so the next reads are fresh, records the loads, refreshes the
    /// ACPI state, refreshes the power source and battery, and reports a power-source change to
    /// PowerSettings.
    /// </summary>
    public static class Scheduler
    {
        private const int CycleMilliseconds = 1000;
        private static Thread worker = null;
        private static PowerSource lastSource = PowerSource.Unknown;

        public static void Initialize()
        {
            Scheduler.lastSource = Monitor2.CurrentMode;
        }

        /// <summary>
        /// Starts the worker thread and returns at once. Called under the start-up guard, so the
        /// first cycle waits until the start has finished.
        /// </summary>
        public static void RunWorkerLoop()
        {
            Hardware.Start();
            Interop.Update();
            Scheduler.worker = new Thread(Scheduler.WorkerLoop);
            Scheduler.worker.IsBackground = true;
            Scheduler.worker.Start();
        }

        private static void WorkerLoop()
        {
            while (true)
            {
                Thread.Sleep(Scheduler.CycleMilliseconds);
                bool taken = SemaphoreGuard.Enter();
                Scheduler.RunCycle();
                SemaphoreGuard.Exit(taken);
            }
        }

        private static void RunCycle()
        {
            Hardware.Flush();
            // Reading the average takes this cycle's loads into the sample history.
            double load = Hardware.SampleBuffer.Average;
            Interop.BlockDecoder.ResetTemperature();
            // Reloads the thermal zones and runs the periodic device checks.
            Interop.ReloadState();
            Monitor2.ForceRefresh();
            if (Monitor2.CurrentMode != Scheduler.lastSource)
            {
                Scheduler.lastSource = Monitor2.CurrentMode;
                PowerSettings.ApplySupplyProfile();
            }
        }
    }
}
