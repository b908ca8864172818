/*
 * Moves a finished intake job's files into its archive directory according to the job's
 * disposition. Completed and ArchivePending jobs move both the source file and the log file. Error
 * jobs always move the log, and move the source only when ArchiveSourceFileOnError is set.
 * Deferred and Pending jobs are left alone. An IOException records its message on the job,
 * switches the job to ArchivePending and returns false. All the work is synchronous and is
 * returned as an already completed task.
 */
namespace FolderMonitor.Intake
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Models;

    /// <summary>
    /// Moves an intake job's source file and log file into the archive
    /// according to the job's disposition.
    /// </summary>
    public class JobArchiver : IJobArchiver
    {
        private const string ArchiveFilePathCannotBeEmpty = "Archive file path cannot be null or empty.";

        /// <inheritdoc/>
        public Task<bool> Process(IntakeFileJob file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            switch (file.Disposition)
            {
                case IntakeDisposition.ArchivePending:
                case IntakeDisposition.Completed:
                    // Files that are already gone are skipped, so a later attempt after a partial
                    // move finishes what is left. File.Move does not overwrite, so an existing
                    // archive copy raises IOException and lands in the catch below.
                    try
                    {
                        if (!Directory.Exists(file.AbsoluteArchivePath))
                        {
                            Directory.CreateDirectory(file.AbsoluteArchivePath);
                        }

                        if (File.Exists(file.AbsoluteFilePath))
                        {
                            File.Move(file.AbsoluteFilePath, file.AbsoluteArchiveFilePath);
                        }

                        if (File.Exists(file.AbsoluteLogFilePath))
                        {
                            File.Move(file.AbsoluteLogFilePath, file.AbsoluteArchiveLogFilePath);
                        }

                        return Task.FromResult(true);
                    }
                    catch (IOException ex)
                    {
                        file.DispositionReason = ex.Message;
                        file.Disposition = IntakeDisposition.ArchivePending;
                        return Task.FromResult(false);
                    }

                case IntakeDisposition.Deferred:
                    return Task.FromResult(true);

                case IntakeDisposition.Error:
                    try
                    {
                        if (!Directory.Exists(file.AbsoluteArchivePath))
                        {
                            Directory.CreateDirectory(file.AbsoluteArchivePath);
                        }

                        // The log is moved before the archive file path is checked. An empty
                        // AbsoluteArchiveFilePath therefore throws InvalidOperationException after
                        // the log has already moved, and that exception is not caught here.
                        if (File.Exists(file.AbsoluteLogFilePath))
                        {
                            File.Move(file.AbsoluteLogFilePath, file.AbsoluteArchiveLogFilePath);
                        }

                        if (file.ArchiveSourceFileOnError && File.Exists(file.AbsoluteFilePath))
                        {
                            if (string.IsNullOrWhiteSpace(file.AbsoluteArchiveFilePath))
                            {
                                throw new InvalidOperationException(ArchiveFilePathCannotBeEmpty);
                            }

                            File.Move(file.AbsoluteFilePath, file.AbsoluteArchiveFilePath);
                        }

                        return Task.FromResult(true);
                    }
                    catch (IOException ex)
                    {
                        file.DispositionReason = ex.Message;
                        file.Disposition = IntakeDisposition.ArchivePending;
                        return Task.FromResult(false);
                    }

                // Ignored and any unlisted disposition throw InvalidOperationException instead of
                // returning false, so they are never switched to ArchivePending.
                case IntakeDisposition.Ignored:
                    throw new InvalidOperationException("Ignored jobs should not be processed for archiving.");

                case IntakeDisposition.Pending:
                    return Task.FromResult(true);
                default:
                    throw new InvalidOperationException($"Disposition {file.Disposition} is not supported.");
            }
        }
    }
}
