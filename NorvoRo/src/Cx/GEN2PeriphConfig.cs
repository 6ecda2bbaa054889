/*
 * Marshalled form: a status value, then a fixed-length array of peripheral configurations sized by
 * GEN2_MAX_PERIPHS.
 */
using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
	public struct GEN2PeriphConfig
	{
		public int retstat;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = MonitorConnection.GEN2_MAX_PERIPHS)]
		public PeriphConfigStruct[] pconfig;
	};
}
