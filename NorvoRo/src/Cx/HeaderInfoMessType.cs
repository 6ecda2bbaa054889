/*
 * Packed layout of four 20-character text fields. They are marshalled in declaration order with no
 * padding between them.
 */
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HeaderInfoMessType
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public char[] epaid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public char[] siteid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public char[] version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public char[] model;
    };
}
