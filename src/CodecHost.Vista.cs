using System;
using System.Runtime.InteropServices;
using System.Text;
using LimitId = NHC_DEFINITION.ภ.__nbd48601dfb3264c5647c5b03.ၑ.__ndc0092dd4ec3de88606c2d81;

namespace DORDEREX
{
    public partial class CodecHost
    {
        /// <summary>
        /// The Vista / Windows 7 path: the processor speed levels of the active power scheme, read
        /// through the scheme API, and the scheme helpers the later path shares (reapplying the
        /// active scheme, scheme names and descriptions, indirect strings).
        /// </summary>
        internal static class fq
        {
            private static NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a state = new NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a();
            private static byte[] activeScheme = null;

            public static void ٸ()
            {
                bbx();
            }

            /// <summary>
            /// A copy of the state: whether the active scheme could be read, and its mains and
            /// battery levels.
            /// </summary>
            public static NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a ރ()
            {
                NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a drv = new NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a();

                drv.ی = state.ی;
                drv.__n04434f8ee512dd98b83ed8a7 = state.__n04434f8ee512dd98b83ed8a7;
                drv.__nf13206c675faab697b9fcb3c = state.__nf13206c675faab697b9fcb3c;

                return drv;
            }

            /// <summary>
            /// Forgets the state and reads it again.
            /// </summary>
            public static void bbw()
            {
                activeScheme = null;
                state = new NHC_DEFINITION.__ne4447b5aaba5f6352e2d3c5a();

                ٸ();
            }

            /// <summary>
            /// Reads the active scheme and the levels of its processor settings. The state is
            /// inactive when any read fails.
            /// </summary>
            public static void bbx()
            {
                state.ی = ReadState();
            }

            /// <summary>
            /// After a power event: the state is read again when another scheme became active.
            /// </summary>
            public static void bbv()
            {
                byte[] scheme = GetActiveScheme();

                if (scheme == null || activeScheme == null || Convert.ToBase64String(scheme) != Convert.ToBase64String(activeScheme))
                {
                    bbx();
                }
            }

            /// <summary>
            /// Runs after a scheme setting was written: the active scheme is set again, so the
            /// written values take effect.
            /// </summary>
            public static void bdd()
            {
                byte[] scheme = GetActiveScheme();

                if (scheme != null)
                {
                    NativeMethods.PowerApi.PowerSetActiveScheme(IntPtr.Zero, scheme);
                }
            }

            /// <summary>
            /// The friendly name of a scheme, or null when the system holds none.
            /// </summary>
            public static string bde(byte[] guid)
            {
                uint size = 0;

                if (NativeMethods.PowerApi.PowerReadFriendlyName(IntPtr.Zero, guid, IntPtr.Zero, IntPtr.Zero, null, ref size) != 0) return null;

                byte[] buffer = new byte[size];

                if (NativeMethods.PowerApi.PowerReadFriendlyName(IntPtr.Zero, guid, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != 0) return null;

                return Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
            }

            /// <summary>
            /// The description of a scheme, or null when the system holds none.
            /// </summary>
            public static string bdf(byte[] guid)
            {
                uint size = 0;

                if (NativeMethods.PowerApi.PowerReadDescription(IntPtr.Zero, guid, IntPtr.Zero, IntPtr.Zero, null, ref size) != 0) return null;

                byte[] buffer = new byte[size];

                if (NativeMethods.PowerApi.PowerReadDescription(IntPtr.Zero, guid, IntPtr.Zero, IntPtr.Zero, buffer, ref size) != 0) return null;

                return Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
            }

            /// <summary>
            /// Resolves an indirect string ("@file,-id"). Any other string, and one that cannot be
            /// resolved, is returned as it is.
            /// </summary>
            public static string bdh(string text)
            {
                if (text == null || text.StartsWith("@") == false) return text;

                StringBuilder buffer = new StringBuilder(1024);

                if (NativeMethods.PowerApi.SHLoadIndirectString(text, buffer, (uint)buffer.Capacity, IntPtr.Zero) != 0) return text;

                return buffer.ToString();
            }

            private static byte[] GetActiveScheme()
            {
                IntPtr pointer = IntPtr.Zero;

                if (NativeMethods.PowerApi.PowerGetActiveScheme(IntPtr.Zero, out pointer) != 0) return null;

                byte[] guid = new byte[16];

                Marshal.Copy(pointer, guid, 0, 16);
                NativeMethods.PowerApi.LocalFree(pointer);

                return guid;
            }

            /// <summary>
            /// The four processor values (increase and decrease threshold, minimum and maximum
            /// state) of the active scheme, mapped to a level for AC and for DC.
            /// </summary>
            private static bool ReadState()
            {
                activeScheme = GetActiveScheme();

                if (activeScheme == null) return false;

                LimitId[] ids = new LimitId[] { LimitId.Item1, LimitId.Item2, LimitId.Item8, LimitId.Item9 };
                int[] ac = new int[4];
                int[] dc = new int[4];

                for (int i = 0; i < ids.Length; i++)
                {
                    byte[] setting = PowerProfile.SettingGuids.Of(ids[i]);

                    if (NativeMethods.PowerApi.PowerReadACValueIndex(IntPtr.Zero, activeScheme, PowerProfile.SettingGuids.SubGroup, setting, ref ac[i]) != 0) return false;
                    if (NativeMethods.PowerApi.PowerReadDCValueIndex(IntPtr.Zero, activeScheme, PowerProfile.SettingGuids.SubGroup, setting, ref dc[i]) != 0) return false;
                }

                state.__n04434f8ee512dd98b83ed8a7 = PowerProfile.MapSpeedLevel(ac[0], ac[1], ac[2], ac[3]);
                state.__nf13206c675faab697b9fcb3c = PowerProfile.MapSpeedLevel(dc[0], dc[1], dc[2], dc[3]);

                return true;
            }
        }
    }
}
