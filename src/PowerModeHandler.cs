/*
 * Reacts to Windows power-mode changes by calling into Monitor2, and syncs state through
 * CodecHost, wrapping each call between SemaphoreGuard.ٻ and SemaphoreGuard.ټ, which gets back the
 * bool ٻ returned.
 */
namespace DORDEREX
{
    public static class PowerModeHandler
    {
        /// <summary>
        /// Only Resume and StatusChange do work; Suspend or any other mode falls through untouched.
        /// </summary>
        public static void HandlePowerMode(Microsoft.Win32.PowerModes powerStatus)
        {
            if (powerStatus == Microsoft.Win32.PowerModes.Resume)
            {
                bool resumeState = SemaphoreGuard.ٻ();
                Monitor2.ResetAndRefresh();
                SemaphoreGuard.ټ(resumeState);
            }
            else if (powerStatus == Microsoft.Win32.PowerModes.StatusChange)
            {
                bool changeState = SemaphoreGuard.ٻ();
                Monitor2.ForceRefresh();
                SemaphoreGuard.ټ(changeState);
            }
        }
        public static void SyncState()
        {
            bool greatness = SemaphoreGuard.ٻ();
            CodecHost.PowerDispatcher.SaveScheme();
            SemaphoreGuard.ټ(greatness);
        }
    }
}
