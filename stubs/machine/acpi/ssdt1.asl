/* First SSDT of the stand-in machine ([acpi tables] table2 of stubs/machine/acpi.ini): it lists the
 * SSDT "CPU0IST" (table3, not in RSDT/XSDT) by its address and length, as firmware does. */
DefinitionBlock ("", "SSDT", 2, "CONTSO", "CPUPM", 0x00003000)
{
    External (\_PR_.CPU0, ProcessorObj)
    Scope (\_PR.CPU0)
    {
        Name (SSDT, Package (0x03)
        {
            "CPU0IST ", 
            0x7FEE5000, 
            0x00000096
        })
        Method (_PPC, 0, NotSerialized)
        {
            Return (Zero)
        }
    }
}
