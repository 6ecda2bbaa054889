/*
 * Selects which min/max values to reset. ALL is 0, and the others follow from 1 to 4.
 */
namespace NorvoRo.Cx
{
	public enum MinMaxResetType: int
	{
		ALL = 0,
		RMSVolts,
		RMSCurr,
		Power,
		ACFreq
	} 
}
