/*
 * Event categories and processing status codes used by the PQube data handling code.
 */
namespace NorvoRo.Data.PQube
{
    public enum PQubeEventType
    {
        None,
        Snapshot,
        Sag,
        Surge,
        Interruption,
        CurrentTrigger,
        Waveshape
    }

    public enum StatusType
    { Error, StatusMessage, TableCreated, LogsOutputed, FinishedFullBuild, Cancelled }
}
