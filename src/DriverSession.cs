/*
 * Keeps one process-wide ChannelPump between Start and Stop, and IsActive reports whether a
 * session is open. Start creates a pump only when no session is active, so repeated calls keep the
 * same instance. Stop drops the reference, after which Driver returns null.
 */
using SettingsStore = DORDEREX.Application.SettingsStore;

namespace DORDEREX
{
    public class DriverSession
    {
        static DriverSession()
        {
        }

        private static bool initialized = false;

        private static SettingsStore.ChannelPump pump = null;

        public static bool IsActive
        {
            get
            {
                return initialized;
            }
        }

        public static SettingsStore.ChannelPump Driver
        {
            get
            {
                return pump;
            }
        }

        public static void Start()
        {
            if (initialized == false)
            {
                initialized = true;
                pump = new SettingsStore.ChannelPump();
            }
        }

        public static void Stop()
        {
            if (initialized)
            {
                initialized = false;
                pump = null;
            }
        }
    }
}
