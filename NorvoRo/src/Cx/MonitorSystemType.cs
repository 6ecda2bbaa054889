/*
 * Hardware kinds. SystemG6, BeagleBoardX15 and CxPlus share the value 3, so they compare equal.
 */
namespace NorvoRo.Cx
{
	public enum MonitorSystemType: int
	{
		BlackfinGen3 = -13,
		BlackfinGen2 = -12,
		BlackfinGen1 = -11,
		Hybrid = -10,
		Invalid = -1,
		Compulab = 0,
		Blackfin = 1,
		SystemG6 = 3,
		BeagleBoardX15 = 3,
		CxPlus = 3,
	};
}
