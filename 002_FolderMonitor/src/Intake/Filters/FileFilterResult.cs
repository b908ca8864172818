using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake.Filters
{
    /// <summary>
    /// Filter result object containing disposition of metadata evaluation.
    /// </summary>
    public class FileFilterResult
    {
        /// <summary>
        /// States the disposition of the file as a result of the filter operation.
        /// </summary>
        public IntakeDisposition Disposition { get; set; }

        /// <summary>
        /// States the reason for the disposition.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Should the file be archived as it won't be re-processed in the future.
        /// </summary>
        public bool IsArchive { get; set; }
    }
}
