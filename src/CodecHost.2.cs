/*
 * Moves power-setting values between the stored profile list and the Windows power API.
 * DecodeLevels and ReadPowerIndexes read four index values of one setting for one profile and
 * report success only when every native read returns status zero. ApplyProfiles walks every
 * profile and hands each AC and DC settings group to a Write*Settings method, which splits the
 * group into single-value SettingRecord writes passed one at a time to WriteSetting. All methods
 * index the shared static profiles collection by position, so any index passed in must name an
 * existing profile.
 */
using System;
using System.Management;
using PowerSource = NHC_DEFINITION.ภ.ၹ;
using SettingRecord = NHC_DEFINITION.ภ.ม;
using LimitSettings = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၑ;
using LimitId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၑ.__ndc0092dd4ec3de88606c2d81;
using LevelSettings = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၚ;
using LevelId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၚ.__ndc0092dd4ec3de88606c2d81;
using FlagSettings = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.__ndea763d89defa043c743da8b;
using FlagId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.__ndea763d89defa043c743da8b.__ndc0092dd4ec3de88606c2d81;
using OptionSettings = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၰ;
using OptionId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၰ.__ndc0092dd4ec3de88606c2d81;
using OptionLevel = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၰ.ཏ;

namespace DORDEREX
{
    public partial class CodecHost
    {
        internal static partial class PowerProfile
        {
            /// <summary>
            /// Reads the current and default AC and DC levels of one setting for the profile at
            /// index. ReadPowerIndexes does the native reads into integer locals, which are then
            /// cast to OptionLevel; the returned flag is passed through unchanged.
            /// </summary>
            private static bool DecodeLevels(int index, byte[] settingGuid, ref OptionLevel acValue, ref OptionLevel dcValue, ref OptionLevel acDefault, ref OptionLevel dcDefault)
            {
                // These start at zero, so if a read leaves its value untouched the output is
                // (OptionLevel)0.
                int acValueIndex = 0;
                int dcValueIndex = 0;
                int acDefaultIndex = 0;
                int dcDefaultIndex = 0;

                bool result = ReadPowerIndexes(index, settingGuid, ref acValueIndex, ref dcValueIndex, ref acDefaultIndex, ref dcDefaultIndex);

                // These casts run even when result is false, so callers must check the return
                // value before trusting the four outputs. An enum cast accepts any int, including
                // one with no named member.
                acValue = (OptionLevel)acValueIndex;
                dcValue = (OptionLevel)dcValueIndex;
                acDefault = (OptionLevel)acDefaultIndex;
                dcDefault = (OptionLevel)dcDefaultIndex;

                return (result);
            }

            /// <summary>
            /// Makes four independent native reads for settingGuid: AC value, DC value, AC default
            /// and DC default. There is no early exit, so all four calls are made whatever the
            /// earlier statuses.
            /// </summary>
            private static bool ReadPowerIndexes(int index, byte[] settingGuid, ref int acValue, ref int dcValue, ref int acDefault, ref int dcDefault)
            {
                // Each read passes a zero handle first, names the profile by its ဿ member and uses
                // the same SettingGuids.SubGroup.
                uint acValueResult = NativeMethods.PowerApi.PowerReadACValueIndex(System.IntPtr.Zero, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].ဿ, SettingGuids.SubGroup, settingGuid, ref acValue);

                uint dcValueResult = NativeMethods.PowerApi.PowerReadDCValueIndex(System.IntPtr.Zero, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].ဿ, SettingGuids.SubGroup, settingGuid, ref dcValue);

                uint acDefaultResult = NativeMethods.PowerApi.PowerReadACDefaultIndex(System.IntPtr.Zero, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].ဿ, SettingGuids.SubGroup, settingGuid, ref acDefault);

                uint dcDefaultResult = NativeMethods.PowerApi.PowerReadDCDefaultIndex(System.IntPtr.Zero, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].ဿ, SettingGuids.SubGroup, settingGuid, ref dcDefault);

                // OR-ing the statuses gives zero only when every one is zero. For example,
                // statuses 0, 0, 2, 0 combine to 2, so the method returns false without saying
                // which read failed.
                return ((acValueResult | dcValueResult | acDefaultResult | dcDefaultResult) == 0);
            }

            /// <summary>
            /// Pushes every stored profile's settings through WriteSetting in list order. Each
            /// profile gets eight group writes: limit, level, flag and option settings, each for AC
            /// and then DC.
            /// </summary>
            private static void ApplyProfiles()
            {
                for (int index = 0; index < profiles.__nb23f9a7664f6aa6e3b4cc43e.Count; index++)
                {
                    // Cleared for each profile before any of its writes are issued, so it is
                    // already false while WriteSetting handles that profile's records.
                    profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__nb9a96eb48f41798907317fc5 = false;
                    WriteLimitSettings(index, PowerSource.Ac, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__n5b75dd8e96dcf4a44a42725c);
                    WriteLimitSettings(index, PowerSource.Dc, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__nc2212432344418da12f9fcea);
                    WriteLevelSettings(index, PowerSource.Ac, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__n4f6b9b8419ceb92034d4dfbe);
                    WriteLevelSettings(index, PowerSource.Dc, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__nff3eed8b6dcba667801a469f);
                    WriteFlagSettings(index, PowerSource.Ac, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__n86b34d30cfee5ae0e0923b88);
                    WriteFlagSettings(index, PowerSource.Dc, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__n4cd7e5b3c509569d2d42b44f);
                    WriteOptionSettings(index, PowerSource.Ac, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].__nc14e9d73ad6cb7fde6e9b7f1);
                    WriteOptionSettings(index, PowerSource.Dc, profiles.__nb23f9a7664f6aa6e3b4cc43e[index].ၐ);
                }
            }

            /// <summary>
            /// Writes the twelve limit values of one group as twelve WriteSetting calls, Item1
            /// through Item12 in order. One record is reused: the profile index and power source
            /// are set once, and only the id field ၵ and the value ӡ change between calls.
            /// </summary>
            private static void WriteLimitSettings(int index, PowerSource source, LimitSettings settings)
            {
                // A fresh record per method leaves the id fields used by the other groups (ၶ, ၷ,
                // ၸ) at their defaults, so these records carry only a limit id.
                SettingRecord record = new SettingRecord();
                record.ވ = index;
                record.__na4a50093e7f0a57bb651499f = source;

                record.ၵ = LimitId.Item1;
                record.ӡ = settings.ၒ;
                WriteSetting(record);

                record.ၵ = LimitId.Item2;
                record.ӡ = settings.ၓ;
                WriteSetting(record);

                record.ၵ = LimitId.Item3;
                // Converted by Ԯ.ॹ.ॾ instead of the int cast used for Item4 and Item5.
                record.ӡ = Ԯ.ॹ.ॾ(settings.ၔ);
                WriteSetting(record);

                record.ၵ = LimitId.Item4;
                record.ӡ = (int)settings.ཎ;
                WriteSetting(record);

                record.ၵ = LimitId.Item5;
                record.ӡ = (int)settings.ཌྷ;
                WriteSetting(record);

                record.ၵ = LimitId.Item6;
                record.ӡ = settings.ၕ;
                WriteSetting(record);

                record.ၵ = LimitId.Item7;
                record.ӡ = settings.__nebb45d0beea55d4022d10f4c;
                WriteSetting(record);

                record.ၵ = LimitId.Item8;
                record.ӡ = settings.__nf87ee76de2f050cc0459c995;
                WriteSetting(record);

                record.ၵ = LimitId.Item9;
                record.ӡ = settings.__n007ebae757dbff50fbbfc16a;
                WriteSetting(record);

                record.ၵ = LimitId.Item10;
                record.ӡ = settings.ཉ;
                WriteSetting(record);

                record.ၵ = LimitId.Item11;
                record.ӡ = settings.__ndf57247e45bf00bf260aa5d1;
                WriteSetting(record);

                record.ၵ = LimitId.Item12;
                record.ӡ = settings.__n6ea16175625be1703a5eebc3;
                WriteSetting(record);
            }

            /// <summary>
            /// Writes the seventeen level values of one group the same way, Item1 through Item17 in
            /// order. It reuses one record and changes only the id field ၶ and the value ӡ between
            /// calls.
            /// </summary>
            private static void WriteLevelSettings(int index, PowerSource source, LevelSettings settings)
            {
                SettingRecord record = new SettingRecord();
                record.ވ = index;
                record.__na4a50093e7f0a57bb651499f = source;

                record.ၶ = LevelId.Item1;
                record.ӡ = settings.ၒ;
                WriteSetting(record);

                record.ၶ = LevelId.Item2;
                record.ӡ = settings.ၓ;
                WriteSetting(record);

                record.ၶ = LevelId.Item3;
                record.ӡ = settings.ၛ;
                WriteSetting(record);

                record.ၶ = LevelId.Item4;
                // The id-to-field pairing differs between groups. Here ཌྷ goes to Item4 and ཎ to
                // Item5, while WriteLimitSettings sends ཎ to Item4 and ཌྷ to Item5, so match by id
                // rather than by field name when editing either.
                record.ӡ = (int)settings.ཌྷ;
                WriteSetting(record);

                record.ၶ = LevelId.Item5;
                record.ӡ = (int)settings.ཎ;
                WriteSetting(record);

                record.ၶ = LevelId.Item6;
                record.ӡ = settings.ၜ;
                WriteSetting(record);

                record.ၶ = LevelId.Item7;
                record.ӡ = settings.ၝ;
                WriteSetting(record);

                record.ၶ = LevelId.Item8;
                record.ӡ = settings.__ndf57247e45bf00bf260aa5d1;
                WriteSetting(record);

                record.ၶ = LevelId.Item9;
                record.ӡ = settings.ཉ;
                WriteSetting(record);

                record.ၶ = LevelId.Item10;
                record.ӡ = settings.__n76046ce82df33c78ad91059d;
                WriteSetting(record);

                record.ၶ = LevelId.Item11;
                record.ӡ = settings.__nbb1ff53a09090bbc369f878c;
                WriteSetting(record);

                record.ၶ = LevelId.Item12;
                record.ӡ = settings.__n002c822ac1eab0b5fef9ac40;
                WriteSetting(record);

                record.ၶ = LevelId.Item13;
                record.ӡ = settings.ၡ;
                WriteSetting(record);

                record.ၶ = LevelId.Item14;
                record.ӡ = settings.__na6f9348f7763fbe1848addc2;
                WriteSetting(record);

                record.ၶ = LevelId.Item15;
                record.ӡ = settings.__n3361830f814b52908f82193f;
                WriteSetting(record);

                record.ၶ = LevelId.Item16;
                // Item16 is the only level value passed through Ԯ.ॹ.ॾ. Item4, Item5 and Item17 use
                // int casts, and the rest are assigned directly.
                record.ӡ = Ԯ.ॹ.ॾ(settings.__n225626f78d50f0757bdee768);
                WriteSetting(record);

                record.ၶ = LevelId.Item17;
                record.ӡ = (int)settings.ၥ;
                WriteSetting(record);
            }

            /// <summary>
            /// Writes the five flag values of one group, changing only the id field ၷ and the value
            /// ӡ between calls. Items 1 to 3 are assigned directly, and Item4 and Item5 go through
            /// Ԯ.ॹ.ॾ.
            /// </summary>
            private static void WriteFlagSettings(int index, PowerSource source, FlagSettings settings)
            {
                SettingRecord record = new SettingRecord();
                record.ވ = index;
                record.__na4a50093e7f0a57bb651499f = source;

                record.ၷ = FlagId.Item1;
                record.ӡ = settings.ཇ;
                WriteSetting(record);

                record.ၷ = FlagId.Item2;
                record.ӡ = settings.__nd9eb0374844b1492b2b0a496;
                WriteSetting(record);

                record.ၷ = FlagId.Item3;
                record.ӡ = settings.__ndcea31ab0ed70df765a3ec92;
                WriteSetting(record);

                record.ၷ = FlagId.Item4;
                record.ӡ = Ԯ.ॹ.ॾ(settings.ၮ);
                WriteSetting(record);

                record.ၷ = FlagId.Item5;
                record.ӡ = Ԯ.ॹ.ॾ(settings.ၯ);
                WriteSetting(record);
            }

            /// <summary>
            /// Option groups hold a single value, so each group produces one record, with ၸ set to
            /// Item1.
            /// </summary>
            private static void WriteOptionSettings(int index, PowerSource source, OptionSettings settings)
            {
                SettingRecord record = new SettingRecord();
                record.ވ = index;
                record.__na4a50093e7f0a57bb651499f = source;

                record.ၸ = OptionId.Item1;
                record.ӡ = (int)settings.__n35e01c9749a579ffcbef968f;
                WriteSetting(record);
            }
        }
    }
}
