using FolderMonitor.Retrieval.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FolderMonitor.Tasks.Retrieval
{
    /// <summary>
    /// Defines static helper methods for the retrieval task.
    /// </summary>
    public static class DownloadFileHelpers
    {
        /// <summary>
        /// The maximum size of a Windows file name that doesn't use device UNC paths.
        /// </summary>
        public const int MaxAbsoluteFileNameLegth = 250;

        /// <summary>
        /// Creates a unique file name.
        /// </summary>
        /// <param name="fullPath">The full path to the file.</param>
        /// <returns>A unique file name.</returns>
        public static string GetUniqueFileName(string fullPath)
        {
            // Relative paths are resolved against the current working directory before checking
            // for a clash.
            if (!Path.IsPathRooted(fullPath))
            {
                fullPath = Path.GetFullPath(fullPath);
            }
            if (File.Exists(fullPath))
            {
                var fileName = Path.GetFileName(fullPath);
                var path = fullPath.Substring(0, fullPath.Length - fileName.Length);
                var name = Path.GetFileNameWithoutExtension(fullPath);
                var ext = Path.GetExtension(fullPath);
                int i = 1;
                do
                {
                    // Numbers are tried from 1 upward until a free name is found. If "report.pdf"
                    // and "report (1).pdf" exist, the result is "report (2).pdf".
                    fullPath = Path.Combine(path, $"{name} ({i++}){ext}");
                }
                while (File.Exists(fullPath));
            }
            return fullPath;
        }

        /// <summary>
        /// Determines the new file name based on the convention.
        /// </summary>
        /// <param name="job">The retrieval job info.</param>
        /// <param name="logicalFileName">The logical file name from the original file.</param>
        /// <param name="retrievalFolder">The retrieval folder specifications.</param>
        /// <param name="workflowFields">The workflow file properties and values.</param>
        /// <param name="documentTypeDisplayName">The display name of the document type.</param>
        /// <returns>The absolute name of the file.</returns>
        public static string GetFileName(
            RetrievalFileJob job,
            string logicalFileName,
            RetrievalFolder retrievalFolder,
            Dictionary<Guid, string> workflowFields,
            string documentTypeDisplayName)
        {
            // DocumentId must contain ':'. The text between the first and second colon is used as
            // the document id, e.g. "x:123" gives "123". Without a colon this indexing throws
            // IndexOutOfRangeException.
            var docId = job.DocumentId.Split(':')[1];

            // With no pattern, the name is the document id, an underscore and the logical file
            // name with its extension, e.g. "123_scan.pdf". As with a pattern, characters invalid
            // in a file name, path separators among them, become '_'.
            if (string.IsNullOrWhiteSpace(retrievalFolder.FileNamePattern))
                return string.Join('_', ((docId) + "_" + logicalFileName).Split(Path.GetInvalidFileNameChars()));

            var stringBuilder = new StringBuilder();
            var joinList = new List<string>();
            // Pattern segments are separated by "--" and joined with '_'. Example:
            // "{DocId}--Invoice" with document id "123" and logical name "scan.pdf" gives
            // "123_Invoice.pdf". Tokens match case-insensitively.
            var splitPattern = retrievalFolder.FileNamePattern.Split("--");

            foreach (var value in splitPattern)
            {
                if (Guid.TryParse(value, out var docFieldId))
                {
                    string fieldValue = null;
                    _ = workflowFields?.TryGetValue(docFieldId, out fieldValue);
                    // A field missing from workflowFields contributes a single space and keeps its
                    // position in the name. If every segment is blank, the joined name is
                    // whitespace and falls back to the document id below.
                    joinList.Add(fieldValue ?? " ");
                }
                else if (value.Equals("{DocId}", StringComparison.InvariantCultureIgnoreCase))
                {
                    joinList.Add(docId);
                }
                else if (value.Equals("{NSDocumentType}", StringComparison.InvariantCultureIgnoreCase))
                {
                    joinList.Add(Path.GetFileNameWithoutExtension(documentTypeDisplayName ?? string.Empty));
                }
                else if (value.Equals("{LogicalFileName}", StringComparison.InvariantCultureIgnoreCase))
                {
                    joinList.Add(Path.GetFileNameWithoutExtension(logicalFileName));
                }
                else if (!value.Equals("{}"))
                {
                    // Any other segment is used literally with its braces removed; "{}" on its own
                    // adds nothing.
                    joinList.Add(value.Replace("{", string.Empty).Replace("}", string.Empty));
                }
            }
            stringBuilder = stringBuilder.AppendJoin('_', joinList);
            if (string.IsNullOrWhiteSpace(stringBuilder.ToString()))
            {
                stringBuilder = new StringBuilder().Append(docId);
            }
            // The logical file name's extension is appended after the fallback, so the fallback
            // name keeps it too.
            stringBuilder.Append(Path.GetExtension(logicalFileName));

            // Characters invalid in a file name, including path separators, become '_'. Spaces are
            // valid and stay.
            if (stringBuilder.ToString().IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                foreach (var invalidChar in Path.GetInvalidFileNameChars())
                {
                    stringBuilder = stringBuilder.Replace(invalidChar, '_');
                }
            }
            if (string.IsNullOrEmpty(Path.GetExtension(stringBuilder.ToString())))
            {
                stringBuilder.Append(Path.GetExtension(logicalFileName));
            }

                return stringBuilder.ToString();
        }

        /// <summary>
        /// Trims file name exceeding maximum absoulte file name path limit.
        /// </summary>
        /// <param name="fileName">The original file name absolute path to be trimmed.</param>
        /// <returns>The trimmed file name absolute path.</returns>
        public static string TrimFileName(string fileName)
        {
            // Paths shorter than 250 characters are returned unchanged.
            if (fileName.Length < MaxAbsoluteFileNameLegth)
                return fileName;

            var directoryName = Path.GetDirectoryName(fileName);
            // If the directory alone is 250 characters or more, nothing can be trimmed from the
            // name, and the path is returned as is.
            if (directoryName.Length >= MaxAbsoluteFileNameLegth)
                return fileName;

            var trimmedFileName = Path.GetFileNameWithoutExtension(fileName);
            var fileExt = Path.GetExtension(fileName);
            // Only the base name is shortened; the separator and extension come on top. With a
            // 200-character directory, a 60-character base name and ".pdf", 50 characters are
            // kept, giving 200 + 1 + 50 + 4 = 255 characters.
            var endIndex = Math.Min(MaxAbsoluteFileNameLegth - directoryName.Length, trimmedFileName.Length);

            return Path.Combine(directoryName, trimmedFileName.Substring(0, endIndex) + fileExt);
        }
    }
}
