/*
 * Defines the FPInfoType choices and one float multiplier for each current probe kind. The
 * multipliers are named after the CurrProbeType members.
 */
namespace NorvoRo.Cx
{
	public enum FPInfoType:int
	{
		Empty = 0,
		PhaseAngle = 1,
		DCV_A = 2,
		Total_KVA_KW = 3,
	};

    public static class CurrentMultiplier
    {
        public const float AEMC_200A = 1f;
        public const float AEMC_10A = 0.1f;
        public const float RxRope = 1f;
        public const float DCA_2000 = 10f;
        public const float DCA_4000 = 20f;
        public const float DCVOLTS = 10f;
        public const float AMP_3000 = 10f;
        public const float AMP_6000 = 20f;
    }

}
