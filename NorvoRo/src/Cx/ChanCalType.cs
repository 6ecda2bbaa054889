using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    /// <summary>
    /// One channel's gain and offset, 8 bytes when marshaled.
    /// </summary>
    public struct ChanCalType
    {
        public float gain;
        public int offset;
    }

    // the analog configuration: calibration of the 16 low and 10 high frequency channels
    public struct HFLFChanCalType
    {
        /// <summary>
        /// Marshaled inline as 16 entries.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public ChanCalType[] lfcal;
        /// <summary>
        /// Marshaled inline as 10 entries.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ChanCalType[] hfcal;
    }
}
