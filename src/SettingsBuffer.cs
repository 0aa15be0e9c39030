using DORDEREX;
using SettingsStore = DORDEREX.Application.SettingsStore;

namespace DORDEREX
{
    public class SettingsBuffer
    {
        public delegate void NativeSetter(ref string v, ref string ß, ref string m, ref ushort f, ref byte[] s);
        public delegate void NativeSetterInvoker(ref string o, ref string q, ref string y, ref ushort ä, ref byte[] w);

        public delegate void ResetAction();
        public static ResetAction resetAction = Reset;

        public static string profileName = ""; 
        public static string powerSupplyName = "";
        public static string extraName = "";
        public static ushort flags = 0;
        /// <summary>
        /// Starts as 24 bytes, but Reset sets it to null.
        /// </summary>
        public static byte[] dataBuffer = new byte[24];
        /// <summary>
        /// After Reset, dataBuffer is null rather than empty, so readers must handle null.
        /// </summary>
        public static void Reset()
        {
            profileName = "";
            powerSupplyName = "";
            extraName = "";
            flags = 0;
            dataBuffer = null; 
        }

        public delegate object ValueGetter(int b);
        public static ValueGetter valueGetter = GetValue;
        /// <summary>
        /// Only codes 10 to 13 map to fields. The flags value is returned as a boxed ushort,
        /// extraName has no code, and any other code returns null.
        /// </summary>
        static object GetValue(int a)
        {
            switch (a)
            {
                case 10:
                    return profileName;
                case 11:
                    return powerSupplyName;
                case 12:
                    return flags;
                case 13:
                    return dataBuffer;
                default:
                    return null;
            }
        }

        public delegate object ValueReader(int b);
        public static ValueReader valueReader = valueGetter.Invoke;

        public delegate object ValueRelay(int b);
        public static ValueRelay valueRelay = valueReader.Invoke;

        /// <summary>
        /// The delegate chain used by ConfigStore.PushSettings ends in this loader field.
        /// </summary>
        public static NativeSetter nativeSetter = SettingsStore.CryptoCore.SettingsLoaderField.Invoke;

        public static NativeSetterInvoker nativeSetterInvoker = nativeSetter.Invoke;
    }
}
