namespace DORDEREX
{
    using Hooking = DORDEREX.Bridges;

    public static partial class Interop
    {
        public partial class Caches
        {
            /// <summary>
            /// Module 0x08: the ACPI public calls nothing else reaches, the thermal zones, the
            /// firmware-table disassembly and the virtual-method export. Other commands are
            /// refused with false.
            /// </summary>
            public static class StateReader
            {
                public static bool HandleCall(Hooking.MenuCommand command, object argument, ref object result)
                {
                    switch (command)
                    {
                        case Hooking.MenuCommand.GetThermalZonesPresent:
                            result = BlockDecoder.HasItems;
                            return true;
                        case Hooking.MenuCommand.GetThermalZoneActive:
                            result = BlockDecoder.IsActive;
                            return true;
                        case Hooking.MenuCommand.GetThermalZones:
                            result = BlockDecoder.Entries;
                            return true;
                        case Hooking.MenuCommand.GetThermalZoneFlags:
                            result = BlockDecoder.Flags;
                            return true;
                        case Hooking.MenuCommand.GetThermalZoneTemperature:
                            result = BlockDecoder.CurrentTemperature;
                            return true;
                        case Hooking.MenuCommand.GetActiveThermalZone:
                            result = BlockDecoder.ActiveZoneIndex2;
                            return true;
                        case Hooking.MenuCommand.DisassembleAcpiTables:
                            // The argument tells whether only the definition blocks are taken.
                            result = AcpiTools.IaslDriver.Disassemble((bool)argument);
                            return true;
                        case Hooking.MenuCommand.GetVirtualMethods:
                            // The argument tells whether the AML code gets its checksum.
                            result = ErrorNotifier.ToObjectArray((bool)argument);
                            return true;
                        default:
                            return false;
                    }
                }

                public static bool HandleValue(Hooking.StateCommand command, object value)
                {
                    switch (command)
                    {
                        case Hooking.StateCommand.SetActiveThermalZone:
                            BlockDecoder.ActiveZoneIndex2 = (int)value;
                            return true;
                        default:
                            return false;
                    }
                }
            }
        }
    }
}
