using garvetraDefinition;

namespace DORDEREX
{
    /// <summary>
    /// Numeric order follows the sequence Initial, Running, Finished.
    /// </summary>
    public enum Phase
    {
        Initial = 0, Running = 1, Finished = 2
    }
}
