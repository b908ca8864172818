using FolderMonitor.Workflow.Models;
using Newtonsoft.Json;
using System;
using System.IO;

namespace FolderMonitor.Intake.Models
{
    /// <summary>
    /// Extends the <see cref="IntakeFile"/> instance to include job identifiers which can be used to match log data for a job.
    /// </summary>
    public class IntakeFileJob : IntakeFile
    {
        #region Constructors

            /// <summary>
            /// Newtonsoft uses this constructor to rebuild index entries. Its parameter names must
            /// match the property names, or the fields deserialize as null and validation throws.
            /// </summary>
            [JsonConstructor]
            public IntakeFileJob(string fileName, string queueId, string queuePath, string folderId, string folderPath, string jobId) : base(fileName, queueId, queuePath, folderId, folderPath)
            {
                if (string.IsNullOrWhiteSpace(jobId))
                {
                    throw new ArgumentException("Value cannot be null or whitespace.", nameof(jobId));
                }

                JobId = jobId;
            }

            public IntakeFileJob(IntakeFile file, string jobId) :
                this(file.FileName, file.QueueId, file.QueuePath, file.FolderId, file.FolderPath, jobId)
            { }

        #endregion
        #region Properties

            /// <summary>
            /// Gets the job identifier.
            /// </summary>
            public string JobId { get; }

            /// <summary>
            /// Gets the name of the job's log file when stored within the watched intake folder before it is archived.
            /// </summary>
            [JsonIgnore]
            public string LogFileName => $"{JobId}.txt";

            /// <summary>
            /// Gets the relative path to the job's temporary log file when waiting to be archived.
            /// </summary>
            [JsonIgnore]
            public string LogFilePath => Path.Combine(FolderPath, LogFileName);

            /// <summary>
            /// Gets the absolute path to the job's temporary log file when waiting to be archived.
            /// </summary>
            [JsonIgnore]
            public string AbsoluteLogFilePath => Path.Combine(AbsoluteFolderPath, LogFileName);

            /// <summary>
            /// Gets the archive file directory a source file should be moved to.
            /// </summary>
            [JsonIgnore]
            public string ArchivePath => Path.Combine("[Archive]", (this.Disposition == IntakeDisposition.Error || this.Disposition == IntakeDisposition.Deferred) ? "Failed" : "Completed", DateTime.Now.ToString("yyyy-MM-dd"), FolderPath ?? string.Empty);

            /// <summary>
            /// Gets the absolute archive directory a source file should be moved to.
            /// </summary>
            [JsonIgnore]
            public string AbsoluteArchivePath => Path.Combine(QueuePath, ArchivePath);

            /// <summary>
            /// Gets the archive file name a source file should use.
            /// </summary>
            [JsonIgnore]
            public string ArchiveFileName => JobId ?? "";

            /// <summary>
            /// Gets the absolute source file destination within the archive folder.
            /// </summary>
            [JsonIgnore]
            public string AbsoluteArchiveFilePath => Path.Combine(AbsoluteArchivePath, ArchiveFileName);

            /// <summary>
            /// Gets the absolute job log file destination within the archive folder.
            /// </summary>
            [JsonIgnore]
            public string AbsoluteArchiveLogFilePath => Path.Combine(AbsoluteArchivePath, LogFileName);

            /// <summary>
            /// Gets the document submitted to the intake service.
            /// </summary>
            [JsonIgnore]
            public DocumentDescriptor Document { get; set; }

            /// <summary>
            /// Set by IntakeFileJobFactory: true for error records, false for jobs created for
            /// processing.
            /// </summary>
            [JsonIgnore]
            public bool ArchiveSourceFileOnError { get; set; }

        #endregion
    }
}
