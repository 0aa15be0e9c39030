namespace DORDEREX
{
    /// <summary>
    /// Lowest sits below None at -1, and Low through Highest run from 1 to 5.
    /// </summary>
    public enum Level
    {
        Lowest = -1, None = 0, Low = 1, Medium = 2, High = 3, Higher = 4, Highest = 5,
        // OperatingSystemInfo.CurrentVersion
        Undetermined = Lowest, Windows2000 = Low, WindowsXP = Medium, WindowsServer2003 = High, WindowsVista = Higher, Windows7 = Highest
    }
}
