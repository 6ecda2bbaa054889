/*
 * Status codes in which 0 means Ok and each negative value marks a not-ready state.
 */
namespace NorvoRo.Cx
{
    public enum LineImpedanceEnum : int
    {
        Unknown = -1000,
        Sampling = -10,
        StartingUp = -3,
        NotPluggedIn = -2,
        WaitLonger = -1,
        Ok = 0,
    }
}
