using System;

namespace DORDEREX
{
    public partial class CodecHost
    {
        /// <summary>
        /// The command handlers of modules 0x0B (XP processor speed), 0x0C (power dispatcher) and
        /// 0x0D (power schemes of the later path). A command not listed returns false.
        /// </summary>
        public static class Codecs
        {
            public static class DetailHandler
            {
                public static bool HandleCall(Bridges.MenuCommand command, object context, ref object result)
                {
                    switch (command)
                    {
                        case Bridges.MenuCommand.ProcessorSpeedState: result = ProcessorSpeedControl.State; return true;
                        default: return false;
                    }
                }

                /// <summary>
                /// ValidateProcessorSpeed takes {online, battery}, each 0..3; SetSpeedCheckEnabled
                /// takes a bool. The return value is the call's own result.
                /// </summary>
                public static bool HandleValue(Bridges.StateCommand command, object value)
                {
                    switch (command)
                    {
                        case Bridges.StateCommand.ValidateProcessorSpeed:
                            {
                                object[] arguments = (object[])value;
                                return ProcessorSpeedControl.ValidateProcessorSpeed(Convert.ToByte(arguments[0]), Convert.ToByte(arguments[1]));
                            }
                        case Bridges.StateCommand.SetSpeedCheckEnabled: return ProcessorSpeedControl.SetSpeedCheckEnabled((bool)value);
                        default: return false;
                    }
                }
            }

            public static class CoreHandler
            {
                public static bool HandleCall(Bridges.MenuCommand command, object context, ref object result)
                {
                    return false;
                }

                public static bool HandleValue(Bridges.StateCommand command, object value)
                {
                    return false;
                }

                public static bool HandleSignal(Bridges.PlayerCommand command, object context)
                {
                    switch (command)
                    {
                        case Bridges.PlayerCommand.ResetScheme: PowerDispatcher.ResetScheme(); return true;
                        case Bridges.PlayerCommand.RefreshScheme: PowerDispatcher.RefreshScheme(); return true;
                        case Bridges.PlayerCommand.ApplyProcessorSpeeds: ProcessorSpeedControl.ApplyCurrentScheme(); return true;
                        default: return false;
                    }
                }
            }

            public static class ExtendedHandler
            {
                public static bool HandleCall(Bridges.MenuCommand command, object context, ref object result)
                {
                    switch (command)
                    {
                        case Bridges.MenuCommand.PowerSchemes: result = PowerProfile.LoadSchemes(); return true;
                        case Bridges.MenuCommand.PowerSchemesActive: result = PowerProfile.IsActive; return true;
                        default: return false;
                    }
                }

                /// <summary>
                /// SetPowerScheme takes a setting record; SetSchemeProfileIndex links the active
                /// scheme to a profile index; ActivatePowerScheme takes a scheme index.
                /// </summary>
                public static bool HandleValue(Bridges.StateCommand command, object value)
                {
                    switch (command)
                    {
                        case Bridges.StateCommand.SetPowerScheme: return PowerProfile.SetScheme((NHC_DEFINITION.ภ.ม)value);
                        case Bridges.StateCommand.SetSchemeProfileIndex: return PowerProfile.SetActiveIndex((int)value);
                        case Bridges.StateCommand.ActivatePowerScheme: return PowerProfile.IsSchemeValid((int)value);
                        default: return false;
                    }
                }

                public static bool HandleSignal(Bridges.PlayerCommand command, object context)
                {
                    switch (command)
                    {
                        case Bridges.PlayerCommand.ReloadPowerSchemes: return PowerProfile.ReloadAndCheck();
                        default: return false;
                    }
                }
            }
        }
    }
}
