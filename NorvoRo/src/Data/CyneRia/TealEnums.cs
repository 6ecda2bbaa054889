namespace NorvoRo.Data.CyneRia
{
    public enum TealSiteStatusType
    {
        Error = -1,//error message
        StatusMessage,//prepend with something
        StatusMessageAbsolute,//absolute message (inserted right after error)
        ParseCompleted,
        LogsOutputed,
        /// <summary>
        /// Explicit 5 leaves 4 unused; ParseCompleted is 2, LogsOutputed 3.
        /// </summary>
        Cancelled = 5
    }
}
