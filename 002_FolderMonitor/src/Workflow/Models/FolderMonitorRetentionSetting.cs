namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties controlling the retention setting from the folder monitor.
    /// </summary>
    public class FolderMonitorRetentionSetting
    {
        /// <summary>
        /// Gets or sets whether the user-selected was to archive the file.
        /// </summary>
        public bool IsArchive { get; set; }

        /// <summary>
        /// Gets or sets whether the user-selected was to delete the file.
        /// </summary>
        public bool IsDelete { get; set; }
    }
}
