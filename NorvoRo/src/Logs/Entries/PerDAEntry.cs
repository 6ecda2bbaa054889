/*
 * Same record layout and parsing as PerDCEntry, under its own type.
 */
namespace NorvoRo.Logs.Entries
{
    public class PerDAEntry : PerDCEntry
    {
    }
}
