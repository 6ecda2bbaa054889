/*
 * Gives each channel a fixed integer index from 0 to 14: the line combinations first, then C1 to
 * C5 at 10 to 14.
 */
namespace NorvoRo.Cx
{
    public enum ChannelIndexes : int
    {
        L1L2 = 0,
        L3L1 = 1,
        L1N = 2,
        L1G = 3,
        L2L3 = 4,
        L2N = 5,
        L2G = 6,
        L3N = 7,
        L3G = 8,
        NG = 9,
        C1 = 10,
        C2 = 11,
        C3 = 12,
        C4 = 13,
        C5 = 14,
    };
}
