/*
 * Packed group of four floats: lival, then RMS values before, during and after, in that order.
 */
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LineImpedValsType
    {
        public float lival;
        public float rmsbefore;
        public float rmsduring;
        public float rmsafter;
    }

}
