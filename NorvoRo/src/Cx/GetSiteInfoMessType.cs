using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    // first and last date of a site (seconds since 1970) and its size in bytes, 16 bytes on the wire
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GetSiteInfoMessType
    {
        public uint startdate;
        public uint enddate;
        /// <summary>
        /// Fields sit at offsets 0, 4 and 8. Pack = 1 rules out padding, so a reply needs 16 bytes
        /// to fill this struct.
        /// </summary>
        public ulong sitesize;
    }
}
