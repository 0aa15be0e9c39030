using System;
using System.Linq;

namespace DORDEREX
{
    /// <summary>
    /// Holds the power-profile switching state. Every public entry point returns early or reports
    /// an empty value while IsEnabled is false.
    /// </summary>
    public class PowerSettings
    {
        public static bool IsEnabled { get { return enabled; } }

        public static int ActiveProfileIndex
        {
            get
            {
                // Returns -1 when the feature is disabled, so callers cannot confuse it with
                // profile 0.
                return IsEnabled ? Application.SettingsStore.ProfileManager.GetProfileIndex() : -1;
            }
        }
        public static int ProfileCount
        {
            get
            {
                if (!IsEnabled) 
                    return 0;
                return Application.SettingsStore.ProfileManager.ProfileStore.Profiles.Count; 
            }
        }

        internal static void Initialize()
        {
            if (!IsEnabled) return;
            PowerSupplyProfile.Initialize();
            UserIdleProfile.Initialize();
        }
        public static void CheckState()
        {

        }

        public static void ApplyProfile(int index)
        {
            ApplyProfile(index, false);
        }
        public static void ApplyProfile(int index, bool force)
        {
            if (!IsEnabled) return;
            // An index outside 0..Count-1 is ignored. For example, with 3 profiles, index 3 does
            // nothing. Re-applying the active index also does nothing unless force is set.
            if (!(index >= 0 && index < Application.SettingsStore.ProfileManager.ProfileStore.Profiles.Count)
                || Application.SettingsStore.ProfileManager.GetProfileIndex() == index && !force)
                return;

            Application.SettingsStore.ProfileManager.SetProfileIndex(index, force);

            // When not running as a service, the change is posted through the hook bridge.
            // Otherwise it is queued on the script bridge's event queue.
            if(!HookController.IsService) Bridges.HookBridge.Commands.Actions.ItemActions.Post(NHC_DEFINITION.Definitions2.PowerSchemeState.DischargingPowerScheme); else Bridges.ScriptBridge.Queues.QueueOps.EventQueue.Enqueuer.Enqueue(NHC_DEFINITION.Definitions2.PowerSchemeState.DischargingPowerScheme);
        }

        public static void ApplyAll()
        {
            if (!IsEnabled) 
                return;
            // Indices are clamped to the current profile count before the scheme is cleared.
            PowerSupplyProfile.ApplyProfileIndices();
            UserIdleProfile.ApplyIdleTimeout();
            CodecHost.PowerDispatcher.ClearScheme();
        }
        public static void ApplySupplyProfile()
        {
            if (!IsEnabled) 
                return;

            PowerSupplyProfile.ApplyCurrent();
        }

        public class PowerSupplyProfile
        {
            static int enabled = 0;
            static int acProfileIndex = 0;
            static int dcProfileIndex = 0;
            readonly static int[] defaults = new int[3];
            readonly static int[] minimums = new int[3];
            /// <summary>
            /// Entries 1 and 2 are overwritten in Load with ProfileCount - 1, so they stay -1 until
            /// Load runs.
            /// </summary>
            static int[] maximums = new int[] { 1, -1, -1 };
            readonly static string[] keys = new string[] { "Enabled", "ProfileIndexAC", "ProfileIndexDC" };

            public static void Initialize()
            {
                Load();
            }

            public static int[] ReadValues()
            {
                return new int[] { enabled, acProfileIndex, dcProfileIndex };
            }

            public static void WriteValues(int[] values)
            {
                enabled = values[0];
                acProfileIndex = values[1];
                dcProfileIndex = values[2];
                Save(values);
            }

            public static void ApplyProfileIndices()
            {
                if (!IsEnabled)
                    return;
                // If profiles were removed, an index past the end falls back to 0. For example,
                // with 2 profiles, an index of 2 becomes 0. Both values are then saved.
                if (acProfileIndex >= PowerSettings.ProfileCount)
                    acProfileIndex = 0;
                if (dcProfileIndex >= PowerSettings.ProfileCount)
                    dcProfileIndex = 0;
                Save(ReadValues());
            }

            public static void ApplyCurrent()
            {
                ApplyForPowerSource();
            }

            private static void ApplyForPowerSource()
            {
                // Zero means switching on power source change is off.
                if (enabled == 0) return;

                // Any source other than AC is treated as battery and gets the DC profile.
                if (Monitor2.CurrentMode != NHC_DEFINITION.Power.PowerSource.AC)
                {
                    if (PowerSettings.ActiveProfileIndex == dcProfileIndex)
                        return;
                    PowerSettings.ApplyProfile(dcProfileIndex);
                }
                else
                {
                    if (PowerSettings.ActiveProfileIndex == acProfileIndex)
                        return;
                    PowerSettings.ApplyProfile(acProfileIndex);
                }
            }

            static void Load()
            {
                // Must run before ReadInt so stored indices are bounded by the current profile
                // count. With no profiles the maximum becomes -1.
                maximums[1] = PowerSettings.ProfileCount - 1;
                maximums[2] = PowerSettings.ProfileCount - 1;

                int[] values = Application.SettingsStore.ReadInt("Profile", null, "PowerSupplyChange", defaults, keys, minimums, maximums, Application.SettingsStore.ReadMode.Direct);
                enabled = values[0];
                acProfileIndex = values[1];
                dcProfileIndex = values[2];
            }

            static void Save(int[] values)
            {
                Application.SettingsStore.WriteInt("Profile", null, "PowerSupplyChange", values, keys, Application.SettingsStore.WriteMode.Direct);
            }
        }

        public delegate bool FlagGetter();
        /// <summary>
        /// Returns true when the feature is disabled; it is the inverse of the enabled field.
        /// </summary>
        public static FlagGetter isDisabledQuery = () => !enabled;

        public delegate bool FlagInvoker();
        public static FlagInvoker enabledQuery = isDisabledQuery.Invoke;

        public delegate bool FlagReader();
        public static FlagReader enabledReader = enabledQuery.Invoke;

        public delegate void FlagSetter(bool o);
        /// <summary>
        /// Stores the inverse of its argument, so passing false enables the feature.
        /// </summary>
        public static FlagSetter flagSetter = p => enabled = !p;

        public delegate void FlagNotifier(bool o);
        public static FlagNotifier flagNotifier = flagSetter.Invoke;

        public delegate void FlagObserver(bool o);
        public static FlagObserver flagObserver = flagNotifier.Invoke;

        /// <summary>
        /// Backing field for IsEnabled. It starts false, so nothing runs until it is set through
        /// flagSetter.
        /// </summary>
        static bool enabled = false;

        public class UserIdleProfile
        {
            static int enabled = 0;
            static int timeOut = 15;
            static int profileIndex = 0;
            /// <summary>
            /// The timeout defaults to 15 and is bounded to 1..1000000 on load.
            /// </summary>
            readonly static int[] defaults = new int[] { 0, 15, 0 };
            readonly static int[] minimums = new int[] { 0, 1, 0 };
            static int[] maximums = new int[] { 1, 1000000, -1 };
            readonly static string[] keys = new string[] { "Enabled", "TimeOut", "ProfileIndex" };

            public static void Initialize()
            {
                Load();
            }

            public static int[] ReadValues()
            {
                return new int[] { enabled, timeOut, profileIndex };
            }

            public static void WriteValues(int[] values)
            {
                enabled = values[0];
                timeOut = values[1];
                profileIndex = values[2];
                Save(values);
            }

            public static void ApplyIdleTimeout()
            {
                // Only saves when the index had to be reset, so an in-range value causes no write.
                if (profileIndex >= PowerSettings.ProfileCount)
                {
                    profileIndex = 0;
                    Save(ReadValues());
                }
            }

            static void Load()
            {
                maximums[2] = PowerSettings.ProfileCount - 1;

                int[] values = Application.SettingsStore.ReadInt("Profile", null, "UserIdleTime", defaults, keys, minimums, maximums, Application.SettingsStore.ReadMode.Direct);
                enabled = values[0];
                timeOut = values[1];
                profileIndex = values[2];
            }

            static void Save(int[] values)
            {
                Application.SettingsStore.WriteInt("Profile", null, "UserIdleTime", values, keys, Application.SettingsStore.WriteMode.Direct);
            }
        }
    }
}
