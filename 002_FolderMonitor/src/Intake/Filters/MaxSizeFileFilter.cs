/*
 * Rejects intake files whose size on disk is larger than the configured IntakeMaxFileSize,
 * measured in megabytes. Settings are read again on every evaluation, so a configuration change
 * applies to the next file. An oversized or unreadable file gets an Error result with IsArchive
 * set. Any other file passes as Pending.
 */
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake.Models;
using System;
using System.IO;

namespace FolderMonitor.Intake.Filters
{
    /// <summary>
    /// Filters documents based on maximum processable document size.
    /// </summary>
    public class MaxSizeFileFilter : IFileFilter
    {
        private const string IgnoreFileMaxSizeReason = "File size exceeds maximum configured value.";

        #region Dependencies

            /// <summary>
            /// Gets the monitor settings repository
            /// </summary>
            private readonly IRepository<MonitorSettings> settingsRepository;

        #endregion
        #region Constructors

            public MaxSizeFileFilter(IRepository<MonitorSettings> settingsRepository)
            {
                this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
            }

        #endregion
        #region Methods

            /// <summary>
            /// Determines whether the file size does not exceed the configured maximum size.
            /// </summary>
            /// <param name="file">File to evaluate.</param>
            /// <returns>Filter result for the file.</returns>
            public FileFilterResult Evaluate(IntakeFile file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                // No default value is passed here, so whatever the repository returns for a
                // missing settings store is used as is.
                var settings = settingsRepository.Read();

                try
                {
                    var info = new FileInfo(file.AbsoluteFilePath);
                    // Bytes are divided by 1,048,576 as a double, so fractions are kept. For
                    // example, 3,670,016 bytes gives 3.5, which is rejected by a limit of 3 and
                    // accepted by a limit of 4.
                    var sizeMegabytes = info.Length / (double)1048576; // 1 megabyte
                   
                    // The size is appended as the raw double, so the reason text may carry many
                    // decimal places.
                    string message = IgnoreFileMaxSizeReason + $" Size: {sizeMegabytes}";

                    // If max file size is zero, allow any size
                    if (settings.IntakeMaxFileSize != 0 && settings.IntakeMaxFileSize < sizeMegabytes)
                    {
                        return new FileFilterResult()
                        {
                            Disposition = IntakeDisposition.Error,
                            IsArchive = true,
                            Reason = message
                        };
                    }
                }
                catch (IOException error)
                {
                    // FileInfo.Length throws FileNotFoundException, which is an IOException, when
                    // the file is gone. A file that disappears after detection therefore ends up
                    // here as an archived error, not as a pass.
                    string message = "Error: " + error.Message;

                    return new FileFilterResult()
                    {
                        Disposition = IntakeDisposition.Error,
                        IsArchive = true,
                        Reason = message
                    };
                }

                // Reached when the limit is zero or the file is within it.
                return new FileFilterResult() { Disposition = IntakeDisposition.Pending };
            }

        #endregion
    }
}
