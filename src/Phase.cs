/*
 * Defines an integer enum whose architecture names and lifecycle stages share the values 0 to 2.
 */
using NHC_DEFINITION;

namespace DORDEREX
{
    public enum Phase
    {
        // OperatingSystemInfo.Architecture
        Undetermined = 0, Bit32 = 1, X86 = 1, Bit64 = 2,
        Initial = 0, Running = 1, Finished = 2
    }
}
