using FolderMonitor.Intake.Models;
using System;
using System.IO;

namespace FolderMonitor.Intake.Filters
{
    /// <summary>
    /// Filters documents based on whether a file has been modified with 0 bytes.
    /// </summary>
    public class ZeroByteFileFilter : IFileFilter
    {
        private const string ZeroByteReason = "File is zero bytes and cannot be processed.";

        public FileFilterResult Evaluate(IntakeFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            try
            {
                var info = new FileInfo(file.AbsoluteFilePath);

                // A missing file does not count as zero bytes and falls through to Pending.
                if (info.Exists && info.Length == 0)
                {
                    var now = DateTime.UtcNow;
                    // Measured from the last write time, not creation. Each write restarts the
                    // 30-second grace period.
                    var timeSinceCreation = now - info.LastWriteTimeUtc;

                    // If the file is still very new, give it time to fill, but if it's been a while, enable cleanup of 0 byte file.
                    if (timeSinceCreation < TimeSpan.FromSeconds(30))
                    {
                        return new FileFilterResult() { Disposition = IntakeDisposition.Pending };
                    }
                    else
                    {
                        // Only a zero-byte file left untouched for at least 30 seconds is marked
                        // as an error and archived.
                        return new FileFilterResult() { Disposition = IntakeDisposition.Error, Reason = ZeroByteReason, IsArchive = true };
                    }
                }
            }
            catch (IOException error)
            {
                string message = "Error: " + error.Message;

                return new FileFilterResult()
                {
                    Disposition = IntakeDisposition.Error,
                    IsArchive = true,
                    Reason = message
                };
            }

            return new FileFilterResult() { Disposition = IntakeDisposition.Pending };
        }
    }
}
