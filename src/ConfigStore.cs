using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DORDEREX
{
    public class ConfigStore
    {
        private static byte[] GetKeyBytes()
        {
            return keyBytes;
        }

        public static string DecodedKey { get { return keyTextDecoder.Invoke(keyBytesFunc.Invoke()); } }

        /// <summary>
        /// Always resolves to Host.Label. The value is cached only when the start arguments match
        /// and a migration was attempted.
        /// </summary>
        public static string ConfigPath
        {
            get
            {
                if (cachedConfigPath != null) return cachedConfigPath;
                if (HookController.IsService)
                    return Host.Label;
                if (string.IsNullOrEmpty(Host.CurrentProcess.StartInfo.Arguments))
                    return Host.Label;
                if (!NHC_DEFINITION.Arguments.Matches(DecodedKey, Host.CurrentProcess.StartInfo.Arguments))
                    return Host.Label;

                string oldPath = string.Concat(Application.SettingsStore.SettingsFolder, ConfigFileName);
                if (!File.Exists(oldPath))
                    return cachedConfigPath = Host.Label;
                else
                {
                    try
                    {
                        // Overwrites any existing target. Copy failures are swallowed, and the old
                        // file is deleted regardless.
                        File.Copy(oldPath, Host.Label + ConfigFileName, true);
                    }
                    catch
                    {
                    }
                    Tools.Files.FileHelper.Delete(oldPath);
                }
                return cachedConfigPath = Host.Label;

            }
        }
        public static string ConfigFileName
        {
            get
            {
                string result = null;
                // The name is rebuilt on every call; it is not cached.
                for (int num = 0; num < fileNameBytes.Length; num++)
                {
                    // The + binds before ^, so each byte is XORed with 122 plus its position.
                    byte k = (byte)(fileNameBytes[num] ^ 122 + num);
                    result += (char)k;
                }
                return result;
            }
        }

        public static void PushSettings()
        {
            // Fields are passed by ref, so the callee may replace them in SettingsBuffer.
            settingsPushInvoker.Invoke(ref SettingsBuffer.profileName, ref SettingsBuffer.powerSupplyName, ref SettingsBuffer.extraName, ref SettingsBuffer.flags, ref SettingsBuffer.dataBuffer);
        }

        private static readonly byte[] keyBytes = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER");
        private static KeyBytesSource keyBytesSource = GetKeyBytes;
        private static KeyBytesFunc keyBytesFunc = keyBytesSource.Invoke;
        private static KeyDecoder keyDecoder = Tools.Text.KeyCodec.Decode;
        private static KeyTextDecoder keyTextDecoder = keyDecoder.Invoke;
        private static string cachedConfigPath = null;
        private static byte[] fileNameBytes = new byte[] { 20, 19, 31, 83, 26, 30, 244 };
        public static SettingsPusher settingsPusher = SettingsBuffer.nativeSetterInvoker.Invoke;
        public static SettingsPushInvoker settingsPushInvoker = settingsPusher.Invoke;

        private delegate byte[] KeyBytesSource();
        private delegate byte[] KeyBytesFunc();
        private delegate string KeyDecoder(byte[] b);
        private delegate string KeyTextDecoder(byte[] b);
        public delegate void SettingsPusher(ref string g, ref string b, ref string u, ref ushort t, ref byte[] e);
        public delegate void SettingsPushInvoker(ref string o, ref string e, ref string t, ref ushort z, ref byte[] u);
    }
}
