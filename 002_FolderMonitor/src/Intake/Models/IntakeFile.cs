/*
 * Describes one file found under a queue's watched folder as a queue root, an optional relative
 * subfolder and a bare file name. The constructor validates each part and normalizes the folder id
 * and path. The path properties are combined from those parts on each access rather than stored.
 * They are marked JsonIgnore, so only the constituent parts and the disposition are serialized.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace FolderMonitor.Intake.Models
{
    /// <summary>
    /// Metadata of a file detected within the watched intake folder.
    /// </summary>
    public class IntakeFile
    {
        #region Constructors

          public IntakeFile(string fileName, string queueId, string queuePath, string folderId, string folderPath)
          {
              if (string.IsNullOrWhiteSpace(fileName))
              {
                  throw new ArgumentException("Value must include a file name.", nameof(fileName));
              }

              // A name carrying a directory is rejected. For example, "in\a.pdf" fails because
              // GetFileName returns "a.pdf".
              if (Path.GetFileName(fileName) != fileName)
              {
                  throw new ArgumentException("Value must not include a path.", nameof(fileName));
              }

              if (string.IsNullOrWhiteSpace(queueId))
              {
                  throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueId));
              }

              if (string.IsNullOrWhiteSpace(queuePath))
              {
                  throw new ArgumentException("Value cannot be null or whitespace.", nameof(queuePath));
              }

              // The queue path must be absolute so that AbsoluteFolderPath and AbsoluteFilePath
              // resolve to full paths.
              if (!Path.IsPathRooted(queuePath))
              {
                  throw new ArgumentException("Value must be an absolute path.", nameof(queuePath));
              }

              // A blank folder path means the file sits directly in the queue folder. A rooted
              // folder path is refused because Path.Combine would discard QueuePath in front of
              // it.
              folderPath = string.IsNullOrWhiteSpace(folderPath) ? string.Empty : folderPath;

              if (folderPath.Length > 0 && Path.IsPathRooted(folderPath))
              {
                  throw new ArgumentException("Value must be a relative path.", nameof(folderPath));
              }

              FileName = fileName;
              QueueId = queueId;
              QueuePath = queuePath;
              // The folder id is parsed and rewritten in the standard lowercase hyphenated Guid
              // form. Text that is not a valid Guid throws a FormatException, and a blank id
              // becomes the empty Guid.
              FolderId = string.IsNullOrWhiteSpace(folderId) ? Guid.Empty.ToString() : new Guid(folderId).ToString();
              // FolderId always holds a Guid string at this point, so the normalized folderPath is
              // kept.
              FolderPath = FolderId.Length > 0 ? folderPath : string.Empty;
          }

        #endregion
        #region Properties

            public string QueueId { get; }
            public string QueuePath { get; }

            public string FolderId { get; }
            public string FolderPath { get; }

            [JsonIgnore]
            public string AbsoluteFolderPath => Path.Combine(QueuePath, FolderPath);

            public string FileName { get; }

            /// <summary>
            /// This is the queue-relative path that JsonJobManager compares, ignoring case, to
            /// match pending entries. For example, folder "in" and file "a.pdf" give "in\a.pdf".
            /// </summary>
            [JsonIgnore]
            public string FilePath => Path.Combine(FolderPath, FileName);

            [JsonIgnore]
            public string AbsoluteFilePath => Path.Combine(AbsoluteFolderPath, FileName);

            /// <summary>
            /// The value is read from the file system on each access, and it is in local time.
            /// </summary>
            [JsonIgnore]
            public DateTime Created => File.GetCreationTime(AbsoluteFilePath);

            /// <summary>
            /// The disposition is serialized by enum name rather than by number.
            /// </summary>
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public IntakeDisposition Disposition { get; set; }

            public string DispositionReason { get; set; }

        #endregion
    }
}
