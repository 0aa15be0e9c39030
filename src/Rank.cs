/*
 * Defines an integer enum where Invalid aliases Undetermined at -1 and Empty aliases None at 0,
 * followed by ordinals 1 to 9.
 */
namespace DORDEREX
{
    public enum Rank
    {
        // OperatingSystemInfo.ServicePack
        Undetermined = -1, None = 0,
        Invalid = -1, Empty = 0, First = 1, Second = 2, Third = 3, Fourth = 4, Fifth = 5, Sixth = 6, Seventh = 7, Eighth = 8, Ninth = 9
    }
}
