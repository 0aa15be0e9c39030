/* SSDT "CPU0IST" of the stand-in machine ([acpi tables] table3 of stubs/machine/acpi.ini): the
 * performance states of CPU0, found through the package of the first SSDT. */
DefinitionBlock ("", "SSDT", 2, "CONTSO", "CPU0IST", 0x00003000)
{
    External (\_PR_.CPU0, ProcessorObj)
    Scope (\_PR.CPU0)
    {
        Name (_PSS, Package (0x04)
        {
            Package (0x06) { 0x0A28, 0x88B8, 0x0A, 0x0A, 0x1A2C, 0x1A2C },
            Package (0x06) { 0x07D0, 0x5DC0, 0x0A, 0x0A, 0x1424, 0x1424 },
            Package (0x06) { 0x0640, 0x4268, 0x0A, 0x0A, 0x101E, 0x101E },
            Package (0x06) { 0x04B0, 0x2EE0, 0x0A, 0x0A, 0x0C18, 0x0C18 }
        })
    }
}
