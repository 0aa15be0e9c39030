namespace DORDEREX
{
    namespace ServiceManager
    {
        /// <summary>
        /// Module 0x02: the driver service. UninstallDriver stops and deletes the driver service
        /// and its file; the value returned is whether the file is gone.
        /// </summary>
        public static class ServiceBindings
        {
            public static bool HandleCall(Bridges.MenuCommand command, object context, ref object value)
            {
                if (command != Bridges.MenuCommand.UninstallDriver)
                {
                    return false;
                }

                value = DriverHost.DriverLoader.UninstallDriver();
                return true;
            }

            /// <summary>
            /// The module sets no values.
            /// </summary>
            public static bool HandleValue(Bridges.StateCommand command, object value)
            {
                return false;
            }
        }
    }
}
