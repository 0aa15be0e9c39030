/*
 * Defines one integer enum holding two aliased scales, so each Windows release shares its value
 * with a rank like Low or Highest.
 */
namespace DORDEREX
{
    public enum Level
    {
        // OperatingSystemInfo.CurrentVersion
        Undetermined = -1, Windows2000 = 1, WindowsXP = 2, WindowsServer2003 = 3, WindowsVista = 4, Windows7 = 5,
        Lowest = -1, None = 0, Low = 1, Medium = 2, High = 3, Higher = 4, Highest = 5
    }
}
