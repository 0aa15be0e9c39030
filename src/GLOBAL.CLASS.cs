/*
 * Runs a list of reflected device entries through set-up, periodic refresh, close and background
 * validation. Each entry supplies static, parameterless methods that return a Boolean, and these
 * are called through reflection. ApplyDeviceState calls a device's element functions and its
 * getter, then registers any validator with PollScheduler. RefreshDevices runs step methods on a
 * per-device tick count, and CloseDevices runs setter methods in list order. A false return from a
 * device method only sets the shared pending flag and is traced. A thrown exception makes the step
 * fail and is reported through LogError.
 */
using System;
using NHC_DEFINITION;

namespace DORDEREX
{
public static partial class Interop
{
    public partial class Acpi
    {
        public partial class AcpiDevices
        {
            /// <summary>
            /// Inactive devices return true at once. For an active device, MaximumField is raised
            /// for the duration of the element and getter calls, then lowered, and then a
            /// validator, if present, is handed to the poll scheduler. The early return after a
            /// failing element call exits before MaximumField is lowered and before the getter and
            /// validator steps run.
            /// </summary>
            private static System.Boolean ApplyDeviceState(System.Int32 index, System.Boolean startPaused)
            {
                // Used only when the scheduler already exists, to compare this device's Flags with
                // the current timer interval.
                System.Int32 interval = 0;
                System.Boolean result = false;
                try
                {
                    if (Interop.Acpi.AcpiDevice.Devices[index].IsActive == false)
                    {
                        result = true;
                    }
                    else
                    {
                        if (Interop.Acpi.AcpiDevice.Devices[index].HasMaximum == true)
                        {
                            // SetValue with a null target writes a static field. It is set back to
                            // false further down, once the element and getter calls have run.
                            Interop.Acpi.AcpiDevice.Devices[index].MaximumField.SetValue(null, true);
                        }
                        if (Interop.Acpi.AcpiDevice.Devices[index].HasElements == true)
                        {
                            for (System.Int32 element = 0; element < Interop.Acpi.AcpiDevice.Devices[index].Elements.Length; element++)
                            {
                                // Both flags are checked here, and CallDeviceFunction checks
                                // IsEnabled again, so disabled elements are never invoked.
                                if (Interop.Acpi.AcpiDevice.Devices[index].Elements[element].HasOptions == true && Interop.Acpi.AcpiDevice.Devices[index].Elements[element].Options.IsEnabled == true)
                                {
                                    // CallDeviceFunction returns false only when its invocation
                                    // throws. An element method that merely returns false sets the
                                    // pending flag and the loop goes on.
                                    if (CallDeviceFunction(index, element) == false)
                                    {
                                        return (false);
                                    }
                                }
                            }
                        }
                        if (Interop.Acpi.AcpiDevice.Devices[index].HasGetter == true)
                        {
                            // The getter must return a boxed Boolean. Any other result makes the
                            // cast throw, which lands in the catch below and fails the whole call.
                            System.Boolean state = (System.Boolean)Interop.Acpi.AcpiDevice.Devices[index].GetterMethod.Invoke(null, null);
                            // A trace entry is written when debugging is on and either all entries
                            // are wanted or this one failed. For example, with ShowOnlyErrors true
                            // and state true, nothing is logged.
                            if (Interop.Acpi.AcpiState.DebugEnabled == true && (Interop.Acpi.AcpiState.ShowOnlyErrors == false || state == false))
                            {
                                Interop.Acpi.AcpiState.AppendEntry(NHC_DEFINITION.Shared.Acpi.Trace.HookId.AcpiInitClass, state, NormalizeTypeName(Interop.Acpi.AcpiDevice.Devices[index].GetterMethod.ReflectedType.FullName), null, 0, 0, 0);
                            }
                            // A false getter result does not fail this method. It only raises the
                            // pending flag.
                            if (state == false)
                            {
                                pending = true;
                            }
                        }
                        if (Interop.Acpi.AcpiDevice.Devices[index].HasMaximum == true)
                        {
                            Interop.Acpi.AcpiDevice.Devices[index].MaximumField.SetValue(null, false);
                        }
                        if (Interop.Acpi.AcpiDevice.Devices[index].HasValidator == true)
                        {
                            // The first device with a validator creates the timer, using its Flags
                            // as the interval in milliseconds. Later devices join the queue and
                            // can only shorten the interval. For example, with a first interval of
                            // 500, a later 200 lowers it to 200, and a later 800 leaves it at 200.
                            if (Interop.Acpi.AcpiDevices.PollScheduler.IsInitialized == false)
                            {
                                Interop.Acpi.AcpiDevices.PollScheduler.StartPolling(Interop.Acpi.AcpiDevice.Devices[index].Flags, index);
                                // With startPaused true, the timer exists but stays disabled until
                                // ResumePolling or RestartTimer is called.
                                if (startPaused == false)
                                {
                                    Interop.Acpi.AcpiDevices.PollScheduler.ResumePolling();
                                }
                            }
                            else
                            {
                                Interop.Acpi.AcpiDevices.PollScheduler.QueueDevice(index);
                                interval = Interop.Acpi.AcpiDevice.Devices[index].Flags;
                                if (interval < Interop.Acpi.AcpiDevices.PollScheduler.IntervalMs)
                                {
                                    Interop.Acpi.AcpiDevices.PollScheduler.IntervalMs = interval;
                                }
                            }
                        }
                        result = true;
                    }
                }
                catch
                {
                    // The text reads as the localized error, a space, then
                    // ComponentName.DeviceName. LogError adds its own header in front.
                    System.String[] parts = new System.String[5];
                    parts[0] = Ui.GetText("ERROR_ACPI_CONTROL_INIT_CLASS");
                    parts[1] = " ";
                    parts[2] = Interop.Acpi.AcpiDevice.ComponentName;
                    parts[3] = ".";
                    parts[4] = Interop.Acpi.AcpiDevice.Devices[index].Name;
                    String message = System.String.Concat(parts);
                    Interop.Acpi.
AcpiDevices.LogError(message);
                    result = false;
                }
                return result;
            }
            /// <summary>
            /// On each call, every active device with HasDefault advances its Maximum counter and
            /// runs its step when the counter reaches Period. For example, with Period 3, calls one
            /// and two raise the counter to 1 and 2, and call three reaches 3, resets it to 0 and
            /// runs the check. A Period of 0 or 1 runs the check on every call.
            /// </summary>
            private static System.Boolean RefreshDevices()
            {
                System.String message;
                for (System.Int32 index = 0; index < Interop.Acpi.AcpiDevice.Devices.Count; index++)
                {
                    try
                    {
                        if (Interop.Acpi.AcpiDevice.Devices[index].IsActive == true)
                        {
                            if (Interop.Acpi.AcpiDevice.Devices[index].HasDefault == true)
                            {
                                Interop.Acpi.AcpiDevice.Devices[index].Maximum++;
                                if (Interop.Acpi.AcpiDevice.Devices[index].Maximum >= Interop.Acpi.AcpiDevice.Devices[index].Period)
                                {
                                    Interop.Acpi.AcpiDevice.Devices[index].Maximum = default(System.Int32);
                                    // With HasStep, Step acts as a budget of remaining runs. With
                                    // Step 2 and Period 3, checks run on the third and sixth calls
                                    // and never again, though the counter keeps cycling.
                                    if (Interop.Acpi.AcpiDevice.Devices[index].HasStep == false)
                                    {
                                        Interop.Acpi.AcpiDevices.RunDeviceCheck(index);
                                    }
                                    else if (Interop.Acpi.AcpiDevice.Devices[index].Step > 0)
                                    {
                                        Interop.Acpi.AcpiDevice.Devices[index].Step--;
                                        Interop.Acpi.AcpiDevices.RunDeviceCheck(index);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // The first exception stops the loop, so devices later in the list are not
                        // refreshed on this call.
                        message = Ui.GetText("ERROR_ACPI_CONTROL_REFRESH_CLASS") + " " + Interop.Acpi.AcpiDevice.Devices[index].Name;
                        Interop.Acpi.
AcpiDevices.LogError(message);
                        return (false);
                    }
                }
                return (true);
            }
            /// <summary>
            /// Exceptions from StepMethod or from the Boolean cast are not caught here. They reach
            /// the catch in RefreshDevices.
            /// </summary>
            private static void RunDeviceCheck(System.Int32 index)
            {
                System.Boolean result = (System.Boolean)Interop.Acpi.AcpiDevice.Devices[index].StepMethod.Invoke(null, null);
                if (Interop.Acpi.AcpiState.DebugEnabled == true && (Interop.Acpi.AcpiState.ShowOnlyErrors == false || result == false))
                {
                    Interop.Acpi.AcpiState.AppendEntry(NHC_DEFINITION.Shared.Acpi.Trace.HookId.AcpiRefreshClass, result, NormalizeTypeName(Interop.Acpi.AcpiDevice.Devices[index].StepMethod.ReflectedType.FullName), null, 0, 0, 0);
                }
                // As with the getter, a false step result only raises the pending flag.
                if (result == false)
                {
                    pending = true;
                }
            }
            /// <summary>
            /// Devices close in list order, and the first failure returns false, so later devices
            /// are left without their setter being run.
            /// </summary>
            private static System.Boolean CloseDevices(System.Boolean quiet)
            {
                for (System.Int32 index = 0; index < Interop.Acpi.AcpiDevice.Devices.Count; index++)
                {
                    if (CloseDevice(index, quiet) == false)
                    {
                        return (false);
                    }
                }
                return (true);
            }
            private static System.Boolean CloseDevice(System.Int32 index, System.Boolean quiet)
            {
                System.String message;
                System.Boolean result = false;
                try
                {
                    // Preset to true so an inactive device counts as closed successfully.
                    result = true;
                    if (Interop.Acpi.AcpiDevice.Devices[index].IsActive == true)
                    {
                        result = InitializeDevice(index, quiet);
                    }
                }
                catch
                {
                    message = Ui.GetText("ERROR_ACPI_CONTROL_CLOSE_CLASS") + " " + Interop.Acpi.AcpiDevice.Devices[index].Name;
                    Interop.Acpi.
AcpiDevices.LogError(message);
                    result = false;
                }
                return (result);
            }
            /// <summary>
            /// Devices without a setter return true. The quiet flag suppresses only the trace
            /// entry, not the setter call. Unlike the getter and step methods, a false setter
            /// result fails the close itself rather than raising the pending flag. Exceptions
            /// propagate to CloseDevice.
            /// </summary>
            private static System.Boolean InitializeDevice(System.Int32 index, System.Boolean quiet)
            {
                System.Boolean result = true;
                if (Interop.Acpi.AcpiDevice.Devices[index].HasSetter == true)
                {
                    result = (System.Boolean)Interop.Acpi.AcpiDevice.Devices[index].SetterMethod.Invoke(null, null);
                    if (quiet == false)
                    {
                        if (Interop.Acpi.AcpiState.DebugEnabled == true && (Interop.Acpi.AcpiState.ShowOnlyErrors == false || result == false))
                        {
                            Interop.Acpi.AcpiState.AppendEntry(NHC_DEFINITION.Shared.Acpi.Trace.HookId.AcpiCloseClass, result, NormalizeTypeName(Interop.Acpi.AcpiDevice.Devices[index].SetterMethod.ReflectedType.FullName), null, 0, 0, 0);
                        }
                    }
                }
                return (result);
            }
            private static System.Boolean CallDeviceFunction(System.Int32 deviceIndex, System.Int32 elementIndex)
            {
                System.Boolean state = false;
                System.Boolean result = false;
                try
                {
                    // A disabled element counts as success, because result is still set to true
                    // below.
                    if (Interop.Acpi.AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Options.IsEnabled == true)
                    {
                        state = (System.Boolean)Interop.Acpi.AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Options.Method.Invoke(null, null);
                        if (Interop.Acpi.AcpiState.DebugEnabled == true && (Interop.Acpi.AcpiState.ShowOnlyErrors == false || state == false))
                        {
                            Interop.Acpi.AcpiState.AppendEntry(NHC_DEFINITION.Shared.Acpi.Trace.HookId.AcpiCallFunction, state, NormalizeTypeName(Interop.Acpi.AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Options.Method.ReflectedType.FullName), null, 0, 0, 0);
                        }
                        // A false result from the element method raises the pending flag but still
                        // returns true. Only an exception produces false.
                        if (state == false)
                        {
                            pending = true;
                        }
                    }
                    result = true;
                }
                catch
                {
                    // The message lists the device name and element name joined by dots, followed
                    // by a fixed method-path suffix.
                    System.String[] parts = new System.String[6];
                    parts[0] = Ui.GetText("ERROR_ACPI_CONTROL_CALL_FUNCTION");
                    parts[1] = " ";
                    parts[2] = Interop.Acpi.AcpiDevice.Devices[deviceIndex].Name;
                    parts[3] = ".";
                    parts[4] = Interop.Acpi.AcpiDevice.Devices[deviceIndex].Elements[elementIndex].Name;
                    parts[5] = ".NHC_WRITE.nhc_on_write()";
                    System.String message = System.String.Concat(parts);
                    Interop.Acpi.
AcpiDevices.LogError(message);
                    result = false;
                }
                return (result);
            }
            /// <summary>
            /// Builds the localized header, a space, ServiceName, a blank line and then the
            /// caller's text, and passes the result to Ui.Messages.Show with the Error kind. Every
            /// failure path in this class reports through here.
            /// </summary>
            public static void LogError(System.String text)
            {
                System.String message;
                System.String[] parts = new System.String[5];
                parts[0] = Ui.GetText("ERROR_ACPI_CONTROL_DLL");
                parts[1] = " ";
                parts[2] = Interop.Acpi.AcpiDevice.ServiceName;
                parts[3] = "\r\n\r\n";
                parts[4] = text;
                message = System.String.Concat(parts);
                Ui.Messages.Show(message, Ui.Messages.Kind.Error);
            }
            /// <summary>
            /// Reflection writes nested type names with '+', so "A.B+C" becomes "A.B.C". A null
            /// argument throws.
            /// </summary>
            public static System.String NormalizeTypeName(System.String typeName)
            {
                return (typeName.Replace("+", "."));
            }
            /// <summary>
            /// Holds one timer and a queue of device indices whose validators are called on each
            /// tick. The initialized flag guards every public operation, so calls made before
            /// StartPolling or after StopPolling do nothing.
            /// </summary>
            public static class PollScheduler
            {
                private static System.Boolean initialized = false;
                public static System.Boolean IsInitialized { get {  return initialized; } }
                private static System.Timers.Timer pollTimer = null;
                /// <summary>
                /// Reads 0 when no timer exists, and the timer's double interval is truncated to an
                /// int. Writes are ignored without a timer, and System.Timers.Timer rejects an
                /// interval of zero or less with an exception.
                /// </summary>
                public static System.Int32 IntervalMs { get {  if (pollTimer != null) return ((System.Int32)pollTimer.Interval); return (0); } set { if (pollTimer != null) { pollTimer.Interval = value; } } }
                private static System.Collections.Generic.List<System.Int32> queuedDevices = null;
                /// <summary>
                /// A value of -1 means no device. Otherwise it holds the index of the last device
                /// whose validator returned false.
                /// </summary>
                private static System.Int32 currentDeviceIndex = -1;
                public static System.Boolean HasCurrentDevice { get { if (currentDeviceIndex != -1) { return (true); } return (false); } }
                /// <summary>
                /// Returns null when there is no current device or when looking up its validator's
                /// type throws.
                /// </summary>
                public static System.String CurrentDeviceType { get { if (currentDeviceIndex != -1) { try { System.String typeName = Interop.Acpi.AcpiDevice.Devices[currentDeviceIndex].ValidatorMethod.ReflectedType.FullName; return(typeName); } catch { return (null); } }  return (null); } }
                /// <summary>
                /// Set to 0 or 1 only, through Interlocked.CompareExchange in the tick handler and
                /// by plain writes elsewhere.
                /// </summary>
                private static System.Int32 tickBusy = 0;
                public static void StartPolling(System.Int32 interval, System.Int32 index)
                {
                    // A new System.Timers.Timer starts disabled, so no tick fires until
                    // ResumePolling or RestartTimer enables it.
                    pollTimer = new System.Timers.Timer();
                    pollTimer.Interval = interval;
                    pollTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnPollElapsed);
                    // The list starts with capacity 0 and holds only the device that created the
                    // scheduler.
                    queuedDevices = new System.Collections.Generic.List<System.Int32>(default(System.Int32));
                    queuedDevices.Add(index);
                    initialized = true;
                    // default(int) - 1 is -1, the "no current device" marker.
                    currentDeviceIndex = default(System.Int32) - 1;
                    tickBusy = 0;
                }
                public static void Release() { StopPolling(); }
                /// <summary>
                /// Disables and disposes the timer and clears all state, so the next validator
                /// device passed to ApplyDeviceState starts a fresh scheduler.
                /// </summary>
                public static void StopPolling()
                {
                    if (initialized == true)
                    {
                        pollTimer.Enabled = false;
                        pollTimer.Dispose();
                        pollTimer = null;
                        queuedDevices = null;
                        currentDeviceIndex = default(System.Int32) - 1;
                        tickBusy = 0;
                        initialized = default(System.Boolean);
                    }
                }
                public static void QueueDevice(System.Int32 index)
                {
                    if (initialized == true)
                    {
                        // Duplicates are allowed, and an index queued twice is validated twice per
                        // tick.
                        queuedDevices.Add(index);
                    }
                }
                public static void UnqueueDevice(System.Int32 index)
                {
                    if (initialized == true)
                    {
                        // List.Remove drops only the first occurrence. When the queue becomes
                        // empty, polling stops entirely.
                        queuedDevices.Remove(index);
                        if (queuedDevices.Count <= 0)
                        {
                            StopPolling();
                        }
                    }
                }
                public static void ResumePolling()
                {
                    if (initialized == true)
                    {
                        pollTimer.Enabled = true;
                    }
                }
                public static void PausePolling()
                {
                    if (initialized == true)
                    {
                        pollTimer.Enabled = false;
                    }
                }
                public static void RestartTimer()
                {
                    if (initialized == true)
                    {
                        // Does the same thing as ResumePolling, enabling the existing timer
                        // without changing its interval.
                        pollTimer.Enabled = true;
                    }
                }
                /// <summary>
                /// Runs on a thread-pool thread. The tickBusy flag, taken by an atomic exchange,
                /// makes a tick that arrives while the previous one is still running skip its turn
                /// instead of running the validators concurrently.
                /// </summary>
                private static void OnPollElapsed(System.Object sender, System.Timers.ElapsedEventArgs e)
                {
                    if (System.Threading.Interlocked.CompareExchange(ref tickBusy, 1, 0) == 0)
                    {
                        try
                        {
                            // Count is read on every pass, and the stored indices refer to
                            // positions in AcpiDevice.Devices.
                            for (System.Int32 position = 0; position < queuedDevices.Count; position++)
                            {
                                // Debug tracing is suspended around each validator call, so polling
                                // does not flood the trace. It is resumed, and tickBusy cleared, even
                                // when a validator throws, so later ticks still run.
                                Interop.Acpi.AcpiState.SuspendDebug();
                                try
                                {
                                    System.Boolean valid = (System.Boolean)Interop.Acpi.AcpiDevice.Devices[queuedDevices[position]].ValidatorMethod.Invoke(null, null);
                                    if (valid == false)
                                    {
                                        Interop.Acpi.
AcpiDevices.pending = true;
                                        // When several validators fail in one tick, the last
                                        // failing one in queue order is kept.
                                        currentDeviceIndex = queuedDevices[position];
                                    }
                                }
                                finally
                                {
                                    Interop.Acpi.
AcpiState.ResumeDebug();
                                }
                            }
                        }
                        finally
                        {
                            tickBusy = 0;
                        }
                    }
                }
            }
        }
        public static partial class AcpiDevice
        {
            public static System.String AppName;
            public static System.String ModuleName;
            public static System.String ServiceName;
            public static System.String ComponentName;
            public static System.String VersionTag;
            public static System.Reflection.Assembly LoadedAssembly;
            public static System.Int32 SessionId;
            public static System.Type ConfigType;
            /// <summary>
            /// Shared by every method above. Positions in this list are the device indices stored
            /// in the scheduler queue, so reordering or removing entries changes which device a
            /// queued index refers to.
            /// </summary>
            public static System.Collections.Generic.List<Interop.Acpi.AcpiDevice.DeviceEntry> Devices;
            /// <summary>
            /// Returns a new array on each call, in the order AppName, ModuleName, ServiceName,
            /// ComponentName, VersionTag.
            /// </summary>
            public static System.String[] GetIdentity() { System.String[] identity = new System.String[5]; identity[0] = AppName; identity[1] = ModuleName; identity[2] = ServiceName; identity[3] = ComponentName; identity[4] = VersionTag; return(identity); }
        }
    }
}
}
