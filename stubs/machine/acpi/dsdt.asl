/* DSDT of the stand-in machine (Contoso Notebook 14): compiled with iasl into [acpi tables] dsdt
 * of stubs/machine/acpi.ini; the namespace the driver stand-in answers mirrors it in [acpi namespace]. */
DefinitionBlock ("", "DSDT", 2, "CONTSO", "NB14", 0x00000107)
{
    Scope (\_PR)
    {
        Processor (CPU0, 0x00, 0x00000410, 0x06) {}
        Processor (CPU1, 0x01, 0x00000410, 0x06) {}
        Processor (CPU2, 0x02, 0x00000410, 0x06) {}
        Processor (CPU3, 0x03, 0x00000410, 0x06) {}
    }
    Scope (\_SB)
    {
        Device (PCI0)
        {
            Name (_HID, EisaId ("PNP0A08"))
            Device (LPCB)
            {
                Name (_ADR, 0x001F0000)
                Device (EC0)
                {
                    Name (_HID, EisaId ("PNP0C09"))
                    OperationRegion (ERAM, EmbeddedControl, Zero, 0xFF)
                    Field (ERAM, ByteAcc, Lock, Preserve)
                    {
                        Offset (0x60),
                        TMP0,   8,
                        TMP1,   8,
                        FANS,   8,
                        KBLT,   8,
                        ECFL,   32
                    }
                    Name (MODE, Zero)
                    Name (BKLT, Buffer (0x08) { 0x00, 0x20, 0x40, 0x60, 0x80, 0xA0, 0xC0, 0xFF })
                    Name (FTBL, Package (0x03)
                    {
                        Package (0x02) { 0x28, Zero },
                        Package (0x02) { 0x37, One },
                        Package (0x02) { 0x46, 0x02 }
                    })
                }
            }
        }
    }
    Scope (\_TZ)
    {
        ThermalZone (THM0)
        {
            Method (_TMP, 0, Serialized)
            {
                Return (Add (Multiply (\_SB.PCI0.LPCB.EC0.TMP0, 0x0A), 0x0AAC))
            }
            Name (_CRT, 0x0EC4)
            Name (_HOT, 0x0E92)
            Name (_PSV, 0x0E2E)
            Name (_AC0, 0x0DCA)
            Name (_TC1, 0x02)
            Name (_TC2, 0x05)
            Name (_TSP, 0x32)
        }
        ThermalZone (THM1)
        {
            Method (_TMP, 0, NotSerialized)
            {
                Return (Add (Multiply (\_SB.PCI0.LPCB.EC0.TMP1, 0x0A), 0x0AAC))
            }
            Name (_CRT, 0x0E60)
            Name (_PSV, 0x0D66)
        }
    }
}
