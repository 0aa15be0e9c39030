/*
 * Reads and changes the processor speed levels of the Windows power scheme, choosing one of three
 * code paths by the numeric operating system version. PowerDispatcher sends its calls to
 * PowerProfile for version codes of 5 and up, to fq for 4, and to ProcessorSpeedControl below 4,
 * and GetCurrentState returns the same snapshot type from all three. ProcessorSpeedControl keeps
 * the active scheme's processor policy in static fields, writes changed levels through the native
 * power scheme calls and mirrors them into the settings store under ProcessorControl. PowerProfile
 * lists the registry's user power schemes into profiles, maps each scheme's four throttle values
 * to a speed level, and records in schemeActive whether the last read succeeded.
 */
using System;
using Microsoft.Win32;
using System.Management;
using NHC_DEFINITION;

namespace DORDEREX
{
    public partial class CodecHost
    {
        /// <summary>
        /// All members are static, so every caller shares one scheme buffer, one scheme identifier
        /// and one pair of saved levels. state carries the permission answer, the two current
        /// levels and the ProcessorSpeedCheck switch that decides whether levels are saved and
        /// reapplied.
        /// </summary>
        internal static class ProcessorSpeedControl
        {
            private static NHC_DEFINITION.ผ.__n5015569f0fd7101ab9f65840 state = new NHC_DEFINITION.ผ.__n5015569f0fd7101ab9f65840();
            /// <summary>
            /// Marks that the native permission query has already run, not whether writing is
            /// allowed; the answer itself is kept in state.
            /// </summary>
            private static bool canWriteScheme = false;
            /// <summary>
            /// Filled by ReadActiveScheme and edited in place by WriteProcessorSpeeds, which writes
            /// the whole buffer back. Its wy.xb and wz.xb bytes hold the online and battery levels.
            /// </summary>
            private static NativeMethods.ad.ae processorScheme = new NativeMethods.ad.ae();
            /// <summary>
            /// Identifier of the active scheme from GetActivePwrScheme; it stays 0 until a read
            /// succeeds.
            /// </summary>
            private static UInt32 activeSchemeGuid = 0;
            /// <summary>
            /// Levels last loaded from or saved to the settings store; TryApplySavedSpeeds compares
            /// the scheme against them. They stay 0 while the speed check setting is off.
            /// </summary>
            private static byte onlineSpeed = 0;
            private static byte batterySpeed = 0;

            public static NHC_DEFINITION.ผ.__n5015569f0fd7101ab9f65840 State
            {
                get { return state; }
            }

            /// <summary>
            /// The permission query must run before LoadSettings, because TryApplySavedSpeeds
            /// inside it returns false while the stored permission flag is still false.
            /// </summary>
            public static void Initialize()
            {
                CanWritePowerScheme();

                LoadSettings();
            }

            /// <summary>
            /// The native query runs only on the first call; later calls return the cached answer
            /// without querying again.
            /// </summary>
            private static bool CanWritePowerScheme()
            {
                if (canWriteScheme == false)
                {
                    canWriteScheme = true;

                    state.__n1e27af21e3a69c8f782c1401 = NativeMethods.ad.CanUserWritePwrScheme();
                }

                return state.__n1e27af21e3a69c8f782c1401;
            }

            /// <summary>
            /// Reruns the whole Initialize, so the cached permission answer is reused but the
            /// settings and the active scheme are read again.
            /// </summary>
            public static void InitializeProcessorState()
            {
                Initialize();
            }

            /// <summary>
            /// The result of the read is not checked, so after a failed read the comparison uses
            /// the levels left in state by the previous read.
            /// </summary>
            public static void Refresh()
            {
                ReadActiveScheme();

                TryApplySavedSpeeds();
            }

            /// <summary>
            /// Builds the snapshot from the levels cached in state without reading the scheme; ی is
            /// set to true unconditionally, whereas PowerProfile.CreateState copies schemeActive.
            /// </summary>
            public static NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a CreateSnapshot()
            {
                NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a drv = new NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a();

                drv.ی = true;

                drv.__n04434f8ee512dd98b83ed8a7 = state.__n04434f8ee512dd98b83ed8a7;
                drv.__nf13206c675faab697b9fcb3c = state.__nf13206c675faab697b9fcb3c;

                return drv;
            }

            /// <summary>
            /// Writes the given levels rather than only checking them. It needs the permission flag
            /// and a fresh read of the active scheme, and returns false without writing if either
            /// is missing.
            /// </summary>
            public static bool ValidateProcessorSpeed(byte online, byte battery)
            {
                if (state.__n1e27af21e3a69c8f782c1401 && ReadActiveScheme())
                {
                    return WriteProcessorSpeeds(online, battery);
                }

                return false;
            }

            /// <summary>
            /// The flag is set before SaveProcessorSpeeds runs, because that method only persists
            /// while the flag is on: enabling saves the levels just read as the saved ones, while
            /// disabling leaves the stored levels as they were. Nothing changes if the scheme
            /// cannot be read.
            /// </summary>
            public static bool SetSpeedCheckEnabled(bool enabled)
            {
                if (ReadActiveScheme())
                {
                    state.__n5c84838eda61ed4206d386f6 = enabled;

                    Application.SettingsStore.WriteBool("ProcessorControl", null, "ProcessorSpeedCheck", enabled, Application.SettingsStore.WriteMode.Cached);

                    SaveProcessorSpeeds((byte)state.__n04434f8ee512dd98b83ed8a7, (byte)state.__nf13206c675faab697b9fcb3c);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Without write permission it hands off to ElevationHelper.Relaunch and leaves the
            /// scheme alone; otherwise it rereads the scheme and writes its current levels back.
            /// </summary>
            public static void ApplyCurrentScheme()
            {
                if (CanWritePowerScheme())
                {
                    if (ReadActiveScheme())
                    {
                        RestoreProcessorSpeeds();
                    }
                }
                else
                {
                    AppCore.ElevationHelper.Relaunch(AppCore.ElevationHelper.FailureKind.PowerSchemeAccess);
                }
            }

            /// <summary>
            /// The two levels are copied first because the writes in ApplyPolicy overwrite state.
            /// Example: on AC with online 1 and battery 3, ApplyPolicy writes (3,3), and then (1,3)
            /// is written.
            /// </summary>
            private static void RestoreProcessorSpeeds()
            {
                byte online = (byte)state.__n04434f8ee512dd98b83ed8a7;
                byte battery = (byte)state.__nf13206c675faab697b9fcb3c;

                if (Monitor2.CurrentMode == NHC_DEFINITION.Power.PowerSource.AC)
                {
                    ApplyPolicy(state.__n04434f8ee512dd98b83ed8a7);
                }
                else
                {
                    ApplyPolicy(state.__nf13206c675faab697b9fcb3c);
                }

                WriteProcessorSpeeds(online, battery);
            }

            /// <summary>
            /// Writes fixed level pairs chosen by the policy byte ahead of the real levels; 0
            /// writes two pairs in turn and any value above 3 writes nothing. Each write also
            /// updates state and, with the check setting on, the saved levels.
            /// </summary>
            private static void ApplyPolicy(NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58 policy)
            {
                switch ((byte)policy)
                {
                    default:
                        break;
                    case 1:
                    case 2:
                        WriteProcessorSpeeds(3, 3);
                        break;
                    case 3:
                        WriteProcessorSpeeds(2, 2);
                        break;
                    case 0:
                        WriteProcessorSpeeds(3, 3);
                        WriteProcessorSpeeds(2, 2);
                        break;
                }
            }

            /// <summary>
            /// On failure state keeps its earlier levels and the buffer may be only partly
            /// refreshed; the write paths use the identifier and buffer this fills.
            /// </summary>
            private static bool ReadActiveScheme()
            {
                if (NativeMethods.ad.GetActivePwrScheme(ref activeSchemeGuid))
                {
                    if (NativeMethods.ad.ReadProcessorPwrScheme(activeSchemeGuid, ref processorScheme) == false) return false;

                    state.__n04434f8ee512dd98b83ed8a7 = (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)processorScheme.wy.xb;
                    state.__nf13206c675faab697b9fcb3c = (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)processorScheme.wz.xb;

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns false only when write permission is missing. With the check setting off, or
            /// with levels already equal to the saved ones, it reports success without writing; for
            /// example, scheme levels 2 and 3 against saved 2 and 3 give true and no write.
            /// </summary>
            private static bool TryApplySavedSpeeds()
            {
                if (state.__n1e27af21e3a69c8f782c1401 == false)
                {
                    return false;
                }

                if (state.__n5c84838eda61ed4206d386f6 == false)
                {
                    return true;
                }

                if (((int)state.__n04434f8ee512dd98b83ed8a7 == onlineSpeed) && ((int)state.__nf13206c675faab697b9fcb3c == batterySpeed))
                {
                    return true;
                }

                return WriteProcessorSpeeds(onlineSpeed, batterySpeed);
            }

            /// <summary>
            /// When the level for the current power source is being set to 3 while the scheme holds
            /// 1 or 2 there, both levels are first written as 0 and activated, and then the
            /// requested pair follows. Example: on battery with wz.xb at 2 and battery 3, the
            /// scheme goes to (0,0) and then to (online,3).
            /// </summary>
            private static bool WriteProcessorSpeeds(byte online, byte battery)
            {
                bool written = false;
                bool resetFirst = false;

                if (Monitor2.CurrentMode == NHC_DEFINITION.Power.PowerSource.AC)
                {
                    if ((online == 3) && ((processorScheme.wy.xb == 2) || (processorScheme.wy.xb == 1)))
                    {
                        resetFirst = true;
                    }
                }
                else
                {
                    if ((battery == 3) && ((processorScheme.wz.xb == 2) || (processorScheme.wz.xb == 1)))
                    {
                        resetFirst = true;
                    }
                }

                if (resetFirst)
                {
                    processorScheme.wy.xb = 0;
                    processorScheme.wz.xb = 0;

                    // The result of this reset only gates its activation; a failed reset does not
                    // stop the final write below.
                    if (NativeMethods.ad.WriteProcessorPwrScheme(activeSchemeGuid, ref processorScheme))
                    {
                        NativeMethods.ad.SetActivePwrScheme(activeSchemeGuid, IntPtr.Zero, IntPtr.Zero);
                    }
                }

                processorScheme.wy.xb = online;
                processorScheme.wz.xb = battery;

                written = NativeMethods.ad.WriteProcessorPwrScheme(activeSchemeGuid, ref processorScheme);

                if (written)
                {
                    written = NativeMethods.ad.SetActivePwrScheme(activeSchemeGuid, IntPtr.Zero, IntPtr.Zero);
                }

                // state and the saved levels take the requested values even when the native write
                // or activation failed, so the return value is the only sign of failure.
                state.__n04434f8ee512dd98b83ed8a7 = (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)online;
                state.__nf13206c675faab697b9fcb3c = (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)battery;

                SaveProcessorSpeeds(online, battery);

                return written;
            }

            /// <summary>
            /// The scheme is read first so that the levels handed to ReadByte come from the active
            /// scheme rather than from the zeroed state. Initialize ignores the return value.
            /// </summary>
            private static bool LoadSettings()
            {
                bool restore_online = ReadActiveScheme();

                state.__n5c84838eda61ed4206d386f6 = Application.SettingsStore.ReadBool("ProcessorControl", null, "ProcessorSpeedCheck", false, Application.SettingsStore.ReadMode.Cached);

                if (state.__n5c84838eda61ed4206d386f6)
                {
                    onlineSpeed = Application.SettingsStore.ReadByte("ProcessorControl", null, "ProcessorSpeedOnline", (byte)state.__n04434f8ee512dd98b83ed8a7, 0, 3, Application.SettingsStore.ReadMode.Cached);
                    batterySpeed = Application.SettingsStore.ReadByte("ProcessorControl", null, "ProcessorSpeedBattery", (byte)state.__nf13206c675faab697b9fcb3c, 0, 3, Application.SettingsStore.ReadMode.Cached);

                    // With the check setting on, the result reports the reapply attempt instead of
                    // the read.
                    restore_online = TryApplySavedSpeeds();
                }

                return restore_online;
            }

            /// <summary>
            /// Persists only while the check setting is on; otherwise neither the fields nor the
            /// store change.
            /// </summary>
            private static void SaveProcessorSpeeds(byte online, byte battery)
            {
                if (state.__n5c84838eda61ed4206d386f6)
                {
                    onlineSpeed = online;
                    batterySpeed = battery;

                    Application.SettingsStore.WriteByte("ProcessorControl", null, "ProcessorSpeedOnline", onlineSpeed, Application.SettingsStore.WriteMode.Cached);
                    Application.SettingsStore.WriteByte("ProcessorControl", null, "ProcessorSpeedBattery", batterySpeed, Application.SettingsStore.WriteMode.Cached);
                }
            }
        }

        /// <summary>
        /// Every method compares the numeric OperatingSystemInfo.CurrentVersion against 5 and 4
        /// afresh on each call, so the branches must keep the same thresholds to reach the same
        /// implementation.
        /// </summary>
        public static class PowerDispatcher
        {
            public static void Initialize()
            {
                if ((int)OperatingSystemInfo.CurrentVersion >= 5)
                {
                    // Windows 8
                    if (AppCore.Logging.ۉ.ی == true)
                        AppCore.Logging.ۉ.WriteCode(AppCore.Logging.LogCode.PowerInitModern);

                    CodecHost.PowerProfile.Initialize();
                    return;
                }

                if ((int)OperatingSystemInfo.CurrentVersion >= 4)
                {
                    // Vista / Windows 7
                    if (AppCore.Logging.ۉ.ی == true)
                        AppCore.Logging.ۉ.WriteCode(AppCore.Logging.LogCode.PowerInitVista);

                    CodecHost.fq.ٸ();
                    return;
                }

                // XP
                if (AppCore.Logging.ۉ.ی == true)
                    AppCore.Logging.ۉ.WriteCode(AppCore.Logging.LogCode.PowerInitXp);

                CodecHost.ProcessorSpeedControl.Initialize();
            }

            public static NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a GetCurrentState()
            {
                if ((int)OperatingSystemInfo.CurrentVersion >= 5)
                {
                    // Windows 8
                    return CodecHost.PowerProfile.CreateState();
                }

                if ((int)OperatingSystemInfo.CurrentVersion >= 4)
                {
                    // Vista / Windows 7
                    return CodecHost.fq.ރ();
                }

                // XP
                return CodecHost.ProcessorSpeedControl.CreateSnapshot();
            }

            /// <summary>
            /// Here the version 4 path is the fall-through, while Initialize and GetCurrentState
            /// fall through to the below-4 path.
            /// </summary>
            public static void ResetScheme()
            {
                if ((int)OperatingSystemInfo.CurrentVersion >= 5)
                {
                    // Windows 8
                    CodecHost.PowerProfile.SetDefaultMode();
                    return;
                }

                if ((int)OperatingSystemInfo.CurrentVersion < 4)
                {
                    // XP
                    CodecHost.ProcessorSpeedControl.InitializeProcessorState();
                    return;
                }

                // Vista / Windows 7
                CodecHost.fq.bbw();
            }

            /// <summary>
            /// Does nothing at version 5 and up.
            /// </summary>
            public static void RefreshScheme()
            {
                if ((int)OperatingSystemInfo.CurrentVersion >= 5) return;

                if ((int)OperatingSystemInfo.CurrentVersion < 4)
                {
                    // XP
                    CodecHost.ProcessorSpeedControl.Refresh();
                    return;
                }

                // Vista / Windows 7
                CodecHost.fq.bbx();
            }

            public static void SaveScheme()
            {
                if ((int)OperatingSystemInfo.CurrentVersion >= 5)
                {
                    // Windows 8
                    CodecHost.PowerProfile.RestoreDefault();
                    return;
                }

                // Below version 4 there is nothing to save.
                if ((int)OperatingSystemInfo.CurrentVersion < 4) return;

                // Vista / Windows 7
                CodecHost.fq.bbv();
            }

            /// <summary>
            /// Only the version 5 and up path has anything to clear; other versions return without
            /// action.
            /// </summary>
            public static void ClearScheme()
            {
                if ((int)OperatingSystemInfo.CurrentVersion >= 5)
                {
                    // Windows 8
                    CodecHost.PowerProfile.azq();
                }
            }
        }

        internal static partial class PowerProfile
        {
            /// <summary>
            /// True only after ReadSchemes finished without an exception; every read resets it to
            /// false first.
            /// </summary>
            public static bool IsActive
            {
                get { return schemeActive; }
            }

            /// <summary>
            /// Runs ProcessBlock once per scheme entry and sets the entry's flag afterwards, so
            /// entries handled by an earlier call are skipped.
            /// </summary>
            public static NHC_DEFINITION.ภ.ฟ LoadSchemes()
            {
                for (int index = 0; index < profiles.__nb23f9a7664f6aa6e3b4cc43e.Count; index++)
                {
                    if (profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__nb9a96eb48f41798907317fc5) continue;

                    ProcessBlock(index);

                    profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__nb9a96eb48f41798907317fc5 = true;
                }

                return profiles;
            }

            /// <summary>
            /// With no loaded list it returns a snapshot with ی false and the levels at their
            /// defaults; otherwise both levels come from the active scheme's two throttle groups
            /// through MapSpeedLevel.
            /// </summary>
            public static NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a CreateState()
            {
                NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a drv = new NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a();

                drv.ی = schemeActive;

                if (schemeActive == false) return drv;

                NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03 scheme = profiles.__nb23f9a7664f6aa6e3b4cc43e[profiles.__n8576b98953eada9d854c97dd];

                drv.__n04434f8ee512dd98b83ed8a7 = MapSpeedLevel(scheme.__n5b75dd8e96dcf4a44a42725c.ၒ, scheme.__n5b75dd8e96dcf4a44a42725c.ၓ, scheme.__n5b75dd8e96dcf4a44a42725c.__nf87ee76de2f050cc0459c995, scheme.__n5b75dd8e96dcf4a44a42725c.__n007ebae757dbff50fbbfc16a);
                drv.__nf13206c675faab697b9fcb3c = MapSpeedLevel(scheme.__nc2212432344418da12f9fcea.ၒ, scheme.__nc2212432344418da12f9fcea.ၓ, scheme.__nc2212432344418da12f9fcea.__nf87ee76de2f050cc0459c995, scheme.__nc2212432344418da12f9fcea.__n007ebae757dbff50fbbfc16a);

                return drv;
            }

            /// <summary>
            /// Checks the rules in order, returns the first match and falls back to 3. Example:
            /// (20, 5, 100, 100) gives the default value; (95, 70, 0, 50) fails the second rule on
            /// the fourth value and gives 1; (90, 60, 0, 0) also gives 1 because the second rule
            /// needs the first value above 90.
            /// </summary>
            internal static NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58 MapSpeedLevel(int first, int second, int third, int fourth)
            {
                if ((first <= 30) && (second <= 10) && (third >= 95) && (fourth >= 95))
                {
                    return default(NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58);
                }

                if ((first > 90) && (second > 60) && (third <= 5) && (fourth <= 5))
                {
                    return (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)2;
                }

                if ((first >= 90) && (second >= 60) && (third <= 5))
                {
                    return (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)1;
                }

                return (NHC_DEFINITION.__n92c6e8f2f3363e6afdd2ef58)3;
            }

            /// <summary>
            /// ReadSchemes passes fp.ণ on to azn, but only after the list has been read without
            /// error.
            /// </summary>
            public static void Initialize()
            {
                schemeActive = ReadSchemes(fp.ণ);
            }

            /// <summary>
            /// Does nothing before a successful read. If the registry still matches the cached
            /// list, azn gets the default fp directly; otherwise the list is rebuilt and
            /// ReadSchemes passes that same value to azn.
            /// </summary>
            public static void RestoreDefault()
            {
                if (schemeActive)
                {
                    if (HasSchemeChanged() == false)
                    {
                        azn(default(fp));

                        return;
                    }

                    schemeActive = ReadSchemes(default(fp));
                }
            }

            public static void SetDefaultMode()
            {
                if (schemeActive)
                azn(fp.ণ);
            }

            /// <summary>
            /// Order matters: the list is refreshed and ApplyProfiles runs before azk receives the
            /// index and name of the scheme marked active under the Default key.
            /// </summary>
            public static bool ReloadAndCheck()
            {
                profiles = LoadSchemes();
                ApplyProfiles();

                return azk(profiles.__n00d662414eb5c8cf2f5eae64, profiles.__n248e65c27d1c9a38c9f5e8fa);
            }

            /// <summary>
            /// Returns false before a successful read or when index is at or past the end of the
            /// list.
            /// </summary>
            public static bool IsSchemeValid(int index)
            {
                if (schemeActive)
                {
                    if(profiles.__nb23f9a7664f6aa6e3b4cc43e.Count > index)
                    {
                        return azk(index, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].ࡩ);
                    }
                }

                return false;
            }

            /// <summary>
            /// fq.bdd runs whether or not the setter succeeded.
            /// </summary>
            public static bool SetScheme(NHC_DEFINITION.ภ.ม scheme)
            {
                bool result = set_ᔄ(scheme);

                CodecHost.fq.bdd();

                return result;
            }

            /// <summary>
            /// Writes index into the active scheme entry and passes it to azm with that entry's
            /// underscore key, only while PowerSettings.IsEnabled is set.
            /// </summary>
            public static bool SetActiveIndex(int index)
            {
                if (PowerSettings.IsEnabled)
                {
                    profiles.__nb23f9a7664f6aa6e3b4cc43e[profiles.__n8576b98953eada9d854c97dd].__n8838498c0745cf794d13df22 = index;

                    azm(profiles.__nb23f9a7664f6aa6e3b4cc43e[profiles.__n8576b98953eada9d854c97dd].__n17b0d1b810d948c5084edfa2, index);

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Any of a different active scheme, a different subkey count or a different name at
            /// the same position counts as a change, so a mere reordering of subkeys also counts.
            /// </summary>
            private static bool HasSchemeChanged()
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes");

                string[] names = key.GetSubKeyNames();

                string ws = (string)key.GetValue("ActivePowerScheme");

                key.Close();

                if (profiles.__nbaf77508ba4557ad59edc966 != ws)
                {
                    return true;
                }

                if (profiles.__nb23f9a7664f6aa6e3b4cc43e.Count != names.Length)
                {
                    return true;
                }

                for (int u = 0; u < names.Length; u++)
                {
                    if (profiles.__nb23f9a7664f6aa6e3b4cc43e[u].ࡩ != names[u])
                        return true;
                }

                return false;
            }

            /// <summary>
            /// schemeActive and the list are cleared first, so an exception leaves an empty list
            /// with schemeActive false once the error message is shown. The name under the Default
            /// key is read before the loop so each live subkey can be matched against both it and
            /// the live active name.
            /// </summary>
            private static bool ReadSchemes(CodecHost.PowerProfile.fp mode)
            {
                bool result = false;

                schemeActive = false;
                profiles.__nb23f9a7664f6aa6e3b4cc43e.Clear();

                Microsoft.Win32.RegistryKey key = null;
                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Power\\User\\Default\\PowerSchemes");

                    profiles.__n248e65c27d1c9a38c9f5e8fa = (string)key.GetValue("ActivePowerScheme");

                    key.Close();

                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes");

                    string[] names = key.GetSubKeyNames();

                    profiles.__nbaf77508ba4557ad59edc966 = (string)key.GetValue("ActivePowerScheme");

                    for (int u = 0; u < names.Length; u++)
                    {
                        NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03 scheme = new NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03();

                        if (profiles.__n248e65c27d1c9a38c9f5e8fa == names[u])
                        {
                            profiles.__n00d662414eb5c8cf2f5eae64 = u;
                        }

                        if (profiles.__nbaf77508ba4557ad59edc966 == names[u])
                        {
                            profiles.__n8576b98953eada9d854c97dd = u;
                        }

                        scheme.ࡩ = names[u];
                        // Example: a subkey name of 12-34 becomes _12_34_, the key later passed to
                        // azl here and to azm by SetActiveIndex.
                        scheme.__n17b0d1b810d948c5084edfa2 = "_" + scheme.ࡩ.Replace("-", "_") + "_";

                        // new Guid throws on a subkey name that is not a GUID, which ends the
                        // whole read through the catch below.
                        Guid schemeGuid = new Guid(names[u]);
                        scheme.ဿ = schemeGuid.ToByteArray();

                        // The registry FriendlyName, passed through fq.bdh, is used only when
                        // fq.bde returns null; the description below falls back the same way.
                        string friendlyName = CodecHost.fq.bde(scheme.ဿ);

                        if (friendlyName == null)
                        {
                            Microsoft.Win32.RegistryKey schemeKey = key.OpenSubKey(scheme.ࡩ);

                            friendlyName = (string)schemeKey.GetValue("FriendlyName");
                            friendlyName = CodecHost.fq.bdh(friendlyName);

                            schemeKey.Close();
                        }

                        scheme.Ա = friendlyName;

                        string description = CodecHost.fq.bdf(scheme.ဿ);

                        if (description == null)
                        {
                            Microsoft.Win32.RegistryKey schemeKey = key.OpenSubKey(scheme.ࡩ);

                            description = (string)schemeKey.GetValue("Description");
                            description = CodecHost.fq.bdh(description);

                            schemeKey.Close();
                        }

                        scheme.ଊ = description;
                        scheme.__n8838498c0745cf794d13df22 = azl(scheme.__n17b0d1b810d948c5084edfa2);

                        /// Add new scheme
                        profiles.__nb23f9a7664f6aa6e3b4cc43e.Add(scheme);
                    }

                    key.Close();

                    // schemeActive is set before azn so that azn runs with the list already marked
                    // as loaded.
                    schemeActive = true;
                    azn(mode);

                    result = true;
                }
                catch (Exception ex)
                {
                    // key may be either registry key at this point, so closing it here covers a
                    // failure partway through the loop.
                    if (key != null)
                        key.Close();
                    string message = Ӥ.ӫ("ERROR_POWEROPTIONS_READ") + "\r\n\r\n" + ex.Message;

                    Ӥ.Ԁ.Ԉ(message, Ӥ.Ԁ.ԉ.Ӕ);

                    result = false;
                }

                return result;
            }
        }
    }
}
