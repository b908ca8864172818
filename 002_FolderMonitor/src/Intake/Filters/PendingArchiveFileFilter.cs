using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake.Models;
using System;

namespace FolderMonitor.Intake.Filters
{
    /// <summary>
    /// Filters documents based on whether a file is already pending processing.
    /// </summary>
    public class PendingArchiveFileFilter : IFileFilter
    {
        private const string IgnoreFilePendingDelete = "File has already been processed and is pending delete.";

        #region Dependencies

            private readonly IJobManager manager;

        #endregion
        #region Constructors

            public PendingArchiveFileFilter(IJobManager manager)
            {
                this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
            }

        #endregion
        #region Methods

            /// <summary>
            /// Determines whether the file has already been processed to disk and is awaiting deletion from the watched folder.
            /// </summary>
            /// <param name="file">File to evaluate.</param>
            /// <returns>Filter result for the file.</returns>
            public FileFilterResult Evaluate(IntakeFile file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                // The lookup goes through the job index, so each evaluation reads the queue's
                // index file under its mutex.
                var pendingFiles = manager.CheckPending(file);

                if (!pendingFiles)
                {
                    // This is a new pending file, allow this process to continue
                    return new FileFilterResult() { Disposition = IntakeDisposition.Pending };
                }
                else
                {
                    // Files already queued are not archived (IsArchive stays false). They stay in
                    // place and are reported as ArchivePending.
                    return new FileFilterResult() { Disposition = IntakeDisposition.ArchivePending, Reason = IgnoreFilePendingDelete };
                }
            }

        #endregion
    }
}
