using Log = DORDEREX.AppCore.Logging.Logger;
using LogCode = DORDEREX.AppCore.Logging.LogCode;
using HardwareWatcher = DORDEREX.Hardware;

namespace DORDEREX
{
    public class Lifecycle
    {
        public static class SessionEvents
        {
            public static void Initialize()
            {
                // Enter reports whether the guard was taken, and Exit receives that result.
                bool taken = SemaphoreGuard.Enter(); InitImpl(); SemaphoreGuard.Exit(taken);
            }
            public static void Terminate()
            {
                Terminate(DispatchKind.Idle);
            }
            /// <summary>
            /// Idle also shuts the host down after uninitializing. Active only uninitializes.
            /// </summary>
            public static void Terminate(DispatchKind kind)
            {
                bool taken = SemaphoreGuard.Enter(); UnInit();
                if (kind == DispatchKind.Idle)
                    Shutdown();
                SemaphoreGuard.Exit(taken);
            }

            public static void Shutdown()
            {
                if (HookController.IsService)
                    Bridges.ScriptBridge.Queues.QueueOps.ShellActions.Close();
                else
                    Bridges.HookBridge.Commands.Actions.StateActions.Shutdown();
            }

            static void InitImpl()
            {
                // The flag makes a repeated Initialize a no-op until UnInit clears it.
                if (!initied)
                {
                    initied = true;
                    // The logging flag is read once, so toggling it mid-startup does not affect
                    // this sequence.
                    bool log = Log.IsEnabled;

                    if (log) Log.WriteCode(LogCode.NativeInit);
                    NativeMethods.Attach();
                    if (log) Log.WriteCode(LogCode.GuardInit);
                    // Order matters. Settings load before language and push, and Monitor2 starts
                    // before PowerSettings, which reads profiles and the current power mode.
                    SemaphoreGuard.Initialize();
                    if (log) Log.WriteCode(LogCode.SettingsInit);
                    Application.SettingsStore.Initialize();
                    if (log) Log.WriteCode(LogCode.LanguageLoad);
                    Localization.LoadLanguageSetting();
                    if (log) Log.WriteCode(LogCode.SettingsPush);
                    ConfigStore.PushSettings();
                    if (log) Log.WriteCode(LogCode.StartupCheck);
                    AppCore.RestartLauncher.StartupChecker.RunStartupCheck();
                    if (log) Log.WriteCode(LogCode.DriverLoad);
                    DriverHost.DriverLoader.Load();
                    if (log) Log.WriteCode(LogCode.CoreInit);
                    AppCore.CoreServices.Initialize();
                    if (log) Log.WriteCode(LogCode.Event041);
                    Monitor2.Initialize();
                    if (log) Log.WriteCode(LogCode.Event042);
                    DriverSession.Start();
                    if (log) Log.WriteCode(LogCode.Event043);
                    Interop.Initialize();
                    if (log) Log.WriteCode(LogCode.Event046);
                    ServiceHost.Initialize();
                    if (log) Log.WriteCode(LogCode.Event047);
                    HardwareWatcher.Initialize();
                    if (log) Log.WriteCode(LogCode.Event067);
                    Scheduler.Initialize();
                    if (log) Log.WriteCode(LogCode.InteropRelease);
                    // Interop is released here, after the scheduler is set up and before the
                    // worker loop starts.
                    Interop.Deinitialize();
                    if (log) Log.WriteCode(LogCode.WorkerStart);
                    Scheduler.RunWorkerLoop();
                    if (log) Log.WriteCode(LogCode.PowerInit);
                    PowerSettings.Initialize();
                    if (log) Log.WriteCode(LogCode.DispatcherInit);
                    CodecHost.PowerDispatcher.Initialize();
                    if (log) Log.WriteCode(LogCode.SensorStart);
                    SensorMonitor.Start();
                    if (log) Log.WriteCode(LogCode.StartupComplete);
                    AppCore.RestartLauncher.StartupChecker.CompleteStartupCheck();
                }
            }

            static void UnInit()
            {
                if(initied)
                {
                    // Cleared first, so a second Terminate skips teardown.
                    initied = false;

                    if (HookController.IsService)
                        Bridges.ScriptBridge.Queues.QueueOps.ShellActions.Verify();
                    else
                        Bridges.HookBridge.Commands.Actions.StateActions.Release();
                    AppCore.RestartLauncher.StartupChecker.CompleteStartupCheck();
                    Interop.ResetDevices();
                    HardwareWatcher.Stop();
                    DriverSession.Stop();
                    Interop.NoOp();
                    SemaphoreGuard.Uninitialize();
                    NativeMethods.Detach();
                }
            }

            /// <summary>
            /// The default callback is the Idle overload, which also shuts down.
            /// </summary>
            public static SessionCallback callback = Terminate;

            static bool initied = false;

            public enum DispatchKind { Idle , Active }
            public delegate void SessionCallback();
        }
    }
}
