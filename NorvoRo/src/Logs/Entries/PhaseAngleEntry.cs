/*
 * Reuses the PerDCEntry binary layout and text format without any changes.
 */
namespace NorvoRo.Logs.Entries
{
    public class PhaseAngleEntry : PerDCEntry
    {
        public PhaseAngleEntry() { }
    }
}
