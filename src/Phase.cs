using NHC_DEFINITION;

namespace DORDEREX
{
    /// <summary>
    /// Numeric order follows the sequence Initial, Running, Finished.
    /// </summary>
    public enum Phase
    {
        Initial = 0, Running = 1, Finished = 2,
        // OperatingSystemInfo.Architecture
        Undetermined = Initial, Bit32 = Running, X86 = Running, Bit64 = Finished
    }
}
