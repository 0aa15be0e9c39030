using System;
using Scheme = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03;
using SettingRecord = NHC_DEFINITION.ภ.ม;
using LimitId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၑ.__ndc0092dd4ec3de88606c2d81;
using LevelId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၚ.__ndc0092dd4ec3de88606c2d81;
using FlagId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.__ndea763d89defa043c743da8b.__ndc0092dd4ec3de88606c2d81;
using OptionId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၰ.__ndc0092dd4ec3de88606c2d81;
using OptionLevel = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၰ.ཏ;

namespace DORDEREX
{
    public partial class CodecHost
    {
        internal static partial class PowerProfile
        {
            static NHC_DEFINITION.ภ.ฟ profiles = new NHC_DEFINITION.ภ.ฟ();
            static bool schemeActive = false;

            /// <summary>
            /// ণ loads the schemes' settings; the default mode also switches to the power
            /// profile linked to the active scheme.
            /// </summary>
            internal enum fp { Follow = 0, ণ }

            /// <summary>
            /// The processor settings of a scheme, in the processor subgroup, by block and id.
            /// </summary>
            internal static class SettingGuids
            {
                public static readonly byte[] SubGroup = new Guid("54533251-82be-4824-96c1-47b60b740d00").ToByteArray();

                // Performance: increase/decrease threshold, allow throttle states, increase/decrease
                // policy, increase/decrease time, minimum/maximum processor state, check interval,
                // boost policy, history count.
                static readonly string[] limit = {
                    "06cadf0e-64ed-448a-8927-ce7bf90eb35d", "12a0ab44-fe28-4fa9-b3bd-4b64f44960a6", "3b04d4fd-1cc7-4f23-ab1c-d1337819c4bb",
                    "465e1f50-b610-473a-ab58-00d1077dc418", "40fbefc7-2e9d-4d25-a185-0cfd8574bac6", "984cf492-3bed-4488-a8f9-4286c97bf5aa",
                    "d8edeb9b-95cf-4f95-a73c-b061973693c8", "893dee8e-2bef-41e0-89c6-b55d0929964c", "bc5038f7-23e0-4960-96da-33abaf5935ec",
                    "4d2b0152-7d5c-498b-88e2-34345392a2c5", "45bcc044-d885-43e2-8605-ee0ec6e96b59", "7d24baa7-0b84-480f-840c-1b0743c00f5f" };

                // Core parking: minimum/maximum cores, concurrency, increase/decrease policy,
                // increase/decrease time, headroom, distribution, over-utilization threshold and
                // history, affinity history and weighting, utility distribution, parked state.
                static readonly string[] level = {
                    "0cc5b647-c1df-4637-891a-dec35c318583", "ea062031-0e34-4ff1-9b6d-eb1059334028", "2430ab6f-a520-44a2-9601-f7f23b5134b1",
                    "c7be0679-2817-4d69-9d02-519a537ed0c6", "71021b41-c749-4d21-be74-a00f335d582b", "2ddd5a84-5a71-437e-912a-db0b8c788732",
                    "dfd10d17-d5eb-45dd-877a-9a34ddd15c82", "f735a673-2066-4f80-a0c5-ddee0cf1bf5d", "4bdaf4e9-d103-46d7-a5f0-6280121616ef",
                    "943c8cb6-6f93-4227-ad87-e9a3feec08d1", "1299023c-bc28-4f0a-81ec-d3295a8d815d", "9ac18e92-aa3c-4e27-b307-01ae37307129",
                    "8809c2d8-b155-42d4-bcda-0d345651b1db", "8f7b45e3-c393-480a-878c-f67ac3d07082", "5b33697b-e89d-4d38-aa46-9e7dfb7cd2f9",
                    "e0007330-f589-42ed-a401-5ddb10e785d3", "447235c7-6a8d-4cc0-8e24-9eaf70b96e2b" };

                // Idle: promote/demote threshold, check time, idle disable, idle scaling.
                static readonly string[] flag = {
                    "7b224883-b3cc-4d79-819f-8374152cbe7c", "4b92d758-5a24-4851-a470-815d78aee119", "c4581c31-89ab-4597-8e2b-9c9cab440e6b",
                    "5d76a2ca-e8c0-402f-a133-2158492d58ad", "6c2993b0-8f48-481f-bcc6-00dd2742aa06" };

                // Boost mode.
                static readonly string[] option = { "be337238-0d82-4146-a960-4f3749d470c7" };

                public static byte[] Of(LimitId id) { return new Guid(limit[(int)id - 1]).ToByteArray(); }
                public static byte[] Of(LevelId id) { return new Guid(level[(int)id - 1]).ToByteArray(); }
                public static byte[] Of(FlagId id) { return new Guid(flag[(int)id - 1]).ToByteArray(); }
                public static byte[] Of(OptionId id) { return new Guid(option[(int)id - 1]).ToByteArray(); }

                /// <summary>
                /// The setting a record names: the one id of the four that is set.
                /// </summary>
                public static byte[] Of(SettingRecord record)
                {
                    if (record.ၵ != LimitId.None) return Of(record.ၵ);
                    if (record.ၶ != LevelId.None) return Of(record.ၶ);
                    if (record.ၷ != FlagId.None) return Of(record.ၷ);
                    return Of(record.ၸ);
                }
            }

            /// <summary>
            /// Reads the AC and DC settings of the scheme at this index into its blocks. A read
            /// that fails leaves the field as it was.
            /// </summary>
            private static void ProcessBlock(int index)
            {
                Scheme scheme = profiles.__nb23f9a7664f6aa6e3b4cc43e[index];
                Scheme.ၑ ac = scheme.__n5b75dd8e96dcf4a44a42725c, dc = scheme.__nc2212432344418da12f9fcea;

                ReadValue(index, SettingGuids.Of(LimitId.Item1), ref ac.ၒ, ref dc.ၒ);
                ReadValue(index, SettingGuids.Of(LimitId.Item2), ref ac.ၓ, ref dc.ၓ);
                ReadFlag(index, SettingGuids.Of(LimitId.Item3), ref ac.ၔ, ref dc.ၔ);
                ReadLevel(index, SettingGuids.Of(LimitId.Item4), ref ac.ཎ, ref dc.ཎ);
                ReadLevel(index, SettingGuids.Of(LimitId.Item5), ref ac.ཌྷ, ref dc.ཌྷ);
                ReadValue(index, SettingGuids.Of(LimitId.Item6), ref ac.ၕ, ref dc.ၕ);
                ReadValue(index, SettingGuids.Of(LimitId.Item7), ref ac.__nebb45d0beea55d4022d10f4c, ref dc.__nebb45d0beea55d4022d10f4c);
                ReadValue(index, SettingGuids.Of(LimitId.Item8), ref ac.__nf87ee76de2f050cc0459c995, ref dc.__nf87ee76de2f050cc0459c995);
                ReadValue(index, SettingGuids.Of(LimitId.Item9), ref ac.__n007ebae757dbff50fbbfc16a, ref dc.__n007ebae757dbff50fbbfc16a);
                ReadValue(index, SettingGuids.Of(LimitId.Item10), ref ac.ཉ, ref dc.ཉ);
                ReadValue(index, SettingGuids.Of(LimitId.Item11), ref ac.__ndf57247e45bf00bf260aa5d1, ref dc.__ndf57247e45bf00bf260aa5d1);
                ReadValue(index, SettingGuids.Of(LimitId.Item12), ref ac.__n6ea16175625be1703a5eebc3, ref dc.__n6ea16175625be1703a5eebc3);

                Scheme.ၚ lac = scheme.__n4f6b9b8419ceb92034d4dfbe, ldc = scheme.__nff3eed8b6dcba667801a469f;

                ReadValue(index, SettingGuids.Of(LevelId.Item1), ref lac.ၒ, ref ldc.ၒ);
                ReadValue(index, SettingGuids.Of(LevelId.Item2), ref lac.ၓ, ref ldc.ၓ);
                ReadValue(index, SettingGuids.Of(LevelId.Item3), ref lac.ၛ, ref ldc.ၛ);
                ReadLevel(index, SettingGuids.Of(LevelId.Item4), ref lac.ཌྷ, ref ldc.ཌྷ);
                ReadLevel(index, SettingGuids.Of(LevelId.Item5), ref lac.ཎ, ref ldc.ཎ);
                ReadValue(index, SettingGuids.Of(LevelId.Item6), ref lac.ၜ, ref ldc.ၜ);
                ReadValue(index, SettingGuids.Of(LevelId.Item7), ref lac.ၝ, ref ldc.ၝ);
                ReadValue(index, SettingGuids.Of(LevelId.Item8), ref lac.__ndf57247e45bf00bf260aa5d1, ref ldc.__ndf57247e45bf00bf260aa5d1);
                ReadValue(index, SettingGuids.Of(LevelId.Item9), ref lac.ཉ, ref ldc.ཉ);
                ReadValue(index, SettingGuids.Of(LevelId.Item10), ref lac.__n76046ce82df33c78ad91059d, ref ldc.__n76046ce82df33c78ad91059d);
                ReadValue(index, SettingGuids.Of(LevelId.Item11), ref lac.__nbb1ff53a09090bbc369f878c, ref ldc.__nbb1ff53a09090bbc369f878c);
                ReadValue(index, SettingGuids.Of(LevelId.Item12), ref lac.__n002c822ac1eab0b5fef9ac40, ref ldc.__n002c822ac1eab0b5fef9ac40);
                ReadValue(index, SettingGuids.Of(LevelId.Item13), ref lac.ၡ, ref ldc.ၡ);
                ReadValue(index, SettingGuids.Of(LevelId.Item14), ref lac.__na6f9348f7763fbe1848addc2, ref ldc.__na6f9348f7763fbe1848addc2);
                ReadValue(index, SettingGuids.Of(LevelId.Item15), ref lac.__n3361830f814b52908f82193f, ref ldc.__n3361830f814b52908f82193f);
                ReadFlag(index, SettingGuids.Of(LevelId.Item16), ref lac.__n225626f78d50f0757bdee768, ref ldc.__n225626f78d50f0757bdee768);
                ReadLevel(index, SettingGuids.Of(LevelId.Item17), ref lac.ၥ, ref ldc.ၥ);

                Scheme.__ndea763d89defa043c743da8b fac = scheme.__n86b34d30cfee5ae0e0923b88, fdc = scheme.__n4cd7e5b3c509569d2d42b44f;

                ReadValue(index, SettingGuids.Of(FlagId.Item1), ref fac.ཇ, ref fdc.ཇ);
                ReadValue(index, SettingGuids.Of(FlagId.Item2), ref fac.__nd9eb0374844b1492b2b0a496, ref fdc.__nd9eb0374844b1492b2b0a496);
                ReadValue(index, SettingGuids.Of(FlagId.Item3), ref fac.__ndcea31ab0ed70df765a3ec92, ref fdc.__ndcea31ab0ed70df765a3ec92);
                ReadFlag(index, SettingGuids.Of(FlagId.Item4), ref fac.ၮ, ref fdc.ၮ);
                ReadFlag(index, SettingGuids.Of(FlagId.Item5), ref fac.ၯ, ref fdc.ၯ);

                ReadLevel(index, SettingGuids.Of(OptionId.Item1), ref scheme.__nc14e9d73ad6cb7fde6e9b7f1.__n35e01c9749a579ffcbef968f, ref scheme.ၐ.__n35e01c9749a579ffcbef968f);
            }

            private static void ReadValue(int index, byte[] setting, ref int ac, ref int dc)
            {
                int acDefault = 0, dcDefault = 0;

                ReadPowerIndexes(index, setting, ref ac, ref dc, ref acDefault, ref dcDefault);
            }

            private static void ReadFlag(int index, byte[] setting, ref bool ac, ref bool dc)
            {
                int acValue = Ԯ.ॹ.ॾ(ac), dcValue = Ԯ.ॹ.ॾ(dc);

                ReadValue(index, setting, ref acValue, ref dcValue);

                ac = acValue != 0;
                dc = dcValue != 0;
            }

            private static void ReadLevel(int index, byte[] setting, ref OptionLevel ac, ref OptionLevel dc)
            {
                OptionLevel acDefault = 0, dcDefault = 0;

                DecodeLevels(index, setting, ref ac, ref dc, ref acDefault, ref dcDefault);
            }

            /// <summary>
            /// Writes the record's setting for its power source into the scheme at its index.
            /// A written scheme is marked for reading again on the next load.
            /// </summary>
            private static bool WriteSetting(SettingRecord record)
            {
                Scheme scheme = profiles.__nb23f9a7664f6aa6e3b4cc43e[record.ވ];
                byte[] setting = SettingGuids.Of(record);
                uint error;

                if (record.__na4a50093e7f0a57bb651499f == NHC_DEFINITION.ภ.ၹ.Ac)
                    error = NativeMethods.PowerApi.PowerWriteACValueIndex(IntPtr.Zero, scheme.ဿ, SettingGuids.SubGroup, setting, (uint)record.ӡ);
                else
                    error = NativeMethods.PowerApi.PowerWriteDCValueIndex(IntPtr.Zero, scheme.ဿ, SettingGuids.SubGroup, setting, (uint)record.ӡ);

                if (error != 0) return false;

                scheme.__nb9a96eb48f41798907317fc5 = false;

                return true;
            }

            /// <summary>
            /// Writes one setting of a loaded scheme.
            /// </summary>
            private static bool set_ᔄ(SettingRecord record)
            {
                if (schemeActive == false) return false;

                return WriteSetting(record);
            }

            /// <summary>
            /// Loads the schemes' settings and, in the default mode, applies the power profile
            /// linked to the active scheme.
            /// </summary>
            private static void azn(fp mode)
            {
                LoadSchemes();

                if (mode == fp.Follow)
                {
                    PowerSettings.ApplyProfile(profiles.__nb23f9a7664f6aa6e3b4cc43e[profiles.__n8576b98953eada9d854c97dd].__n8838498c0745cf794d13df22);
                }
            }

            /// <summary>
            /// Makes the scheme with this GUID the active one; on success it is recorded at this
            /// index. Nothing is activated while no scheme list is loaded.
            /// </summary>
            private static bool azk(int index, string guid)
            {
                if (schemeActive == false) return false;

                if (NativeMethods.PowerApi.PowerSetActiveScheme(IntPtr.Zero, new Guid(guid).ToByteArray()) != 0) return false;

                profiles.__n8576b98953eada9d854c97dd = index;
                profiles.__nbaf77508ba4557ad59edc966 = guid;

                return true;
            }

            /// <summary>
            /// The profile index linked to a scheme, -1 for none. Stored indexes are bounded by
            /// the current profile count.
            /// </summary>
            private static int azl(string id)
            {
                return Application.SettingsStore.ReadInt("Profile", new string[] { "PowerScheme" }, id, -1, -1, PowerSettings.ProfileCount - 1, Application.SettingsStore.ReadMode.Direct);
            }

            private static void azm(string id, int index)
            {
                Application.SettingsStore.WriteInt("Profile", new string[] { "PowerScheme" }, id, index, Application.SettingsStore.WriteMode.Direct);
            }

            /// <summary>
            /// Unlinks the schemes whose profile no longer exists.
            /// </summary>
            public static void azq()
            {
                foreach (Scheme scheme in profiles.__nb23f9a7664f6aa6e3b4cc43e)
                {
                    if (scheme.__n8838498c0745cf794d13df22 >= PowerSettings.ProfileCount)
                    {
                        scheme.__n8838498c0745cf794d13df22 = -1;
                        azm(scheme.__n17b0d1b810d948c5084edfa2, -1);
                    }
                }
            }
        }
    }
}
