using System.Runtime.InteropServices;

namespace NorvoRo.Cx
{
	public struct GEN2PeriphConfig
	{
		public int retstat;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
		public PeriphConfigStruct[] pconfig;
	};
}
