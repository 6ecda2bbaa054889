/*
 * Magnitude and angle pair for a fundamental-frequency vector.
 */
namespace NorvoRo.Logs.Entries
{
    public struct FundVectType
    {
        public float mag;
        public float angle;
    }
}
