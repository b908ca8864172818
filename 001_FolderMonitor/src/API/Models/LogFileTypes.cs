namespace FolderMonitor.API.Models
{
    /// <summary>
    /// A available set of targeted log file types.
    /// </summary>
    public enum LogFileTypes
    {
        /// <summary>
        /// System logs.
        /// </summary>
        System = 0,

        /// <summary>
        /// Queue logs.
        /// </summary>
        Queue = 1,

        /// <summary>
        /// Retrieval queue logs.
        /// </summary>
        RetrievalQueue = 2
    }
}
