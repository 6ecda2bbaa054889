/*
 * Lists the current probe kinds, numbered in order from 0 to 7.
 */
namespace NorvoRo.Cx
{
	public enum CurrProbeType: int
	{
		AEMC_200A = 0,
		AMP_3000,
		AMP_6000,
		RxRope,
		DCVOLTS,
        DCA_2000,
		DCA_4000,
        AEMC_10A,
	} 
}
