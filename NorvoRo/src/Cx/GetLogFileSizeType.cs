/*
 * Two packed layouts for marshalling: a 50-char site ID and a 20-char file name. The second adds a
 * 32-bit index after them, with no padding between fields.
 */
using System;
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct GetLogFileSizeType
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
		private char[] siteid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
		private char[] fname;
	}
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct GetExtLogFileDataType
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 50)]
		private char[] siteid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
		private char[] fname;
		private Int32 idx;
	}
}
