using FolderMonitor.Retrieval.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FolderMonitor.Tasks.Retrieval
{
    /// <summary>
    /// Builds and adjusts local file names for downloaded documents.
    /// </summary>
    public static class DownloadFileHelpers
    {
        /// <summary>
        /// Returns the path unchanged if it does not exist yet; otherwise appends " (n)". For
        /// example, if "a.pdf" and "a (1).pdf" both exist, the result is "a (2).pdf".
        /// </summary>
        public static string GetUniqueFileName(string fullPath)
        {
            // A relative path is resolved against the current working directory.
            if (Path.IsPathRooted(fullPath) == false)
                fullPath = Path.GetFullPath(fullPath);
            string fileName;
            if (File.Exists(fullPath) == true)
            {
                fileName = Path.GetFileName(fullPath);
                // The base path keeps its trailing separator, so Path.Combine only appends the
                // numbered name.
                string basePath = fullPath.Substring(0, fullPath.Length - fileName.Length);
                fileName = Path.GetFileNameWithoutExtension(fullPath);
                string extension = Path.GetExtension(fullPath);
                int index = 1;
                do
                {
                    fullPath = Path.Combine(basePath, $"{fileName} ({index++}){extension}");
                }
                while (File.Exists(fullPath) == true);
            }
            return fullPath;
        }

        /// <summary>Retrieves the user file name for downloaded retrieval files.</summary>
        /// <param name="job">The job object to be queue for processing retrieved files.</param>
        /// <param name="logicalFileName">The logical file name for the specified document file.</param>
        /// <param name="retrievalFolder">The retrieval folder used to configure the download file name output.</param>
        /// <param name="workflowFields">The workflow field values of the document, keyed by field id.</param>
        /// <returns>A string value containing the file name for the downloaded file.</returns>
        public static string GetFileName(RetrievalFileJob job, string logicalFileName, RetrievalFolder retrievalFolder, Dictionary<Guid, string> workflowFields)
        {
            // The document id must contain ':'; the part after the first colon is used. Without a
            // colon this throws IndexOutOfRangeException.
            string docId = job.DocumentId.Split(':')[1];
            // No file naming preferences; invalid file name characters still become '_'
            if (string.IsNullOrWhiteSpace(retrievalFolder.FileNamePattern) == true)
                return string.Join('_', (docId + "_" + logicalFileName).Split(Path.GetInvalidFileNameChars()));

            StringBuilder builder = new StringBuilder();
            List<string> names = new List<string>();
            // Build the name according to the configured convention using separators
            foreach (string s in retrievalFolder.FileNamePattern.Split("--"))
            {
                // Check to see if this is a guid, indicating this is a 
                // specific value to mapping.
                if (Guid.TryParse(s, out Guid fieldId) == true)
                {
                    // A field id missing from the map, or a null map, produces a single space,
                    // which keeps that position in the name.
                    string value = null;
                    workflowFields?.TryGetValue(fieldId, out value);
                    names.Add(value ?? " "); // Use a space for empty or null values
                    continue;
                }
                // Check the directives
                if (s.Equals("{DocId}", StringComparison.InvariantCultureIgnoreCase) == true)
                    names.Add(docId);
                else if (s.Equals("{LogicalFileName}", StringComparison.InvariantCultureIgnoreCase) == true)
                    names.Add(Path.GetFileNameWithoutExtension(logicalFileName));
                else if (s.Equals("{}") == false)
                    // Otherwise just add string directly, with the exception of empty text
                    // indicators.
                    names.Add(s.Replace("{", string.Empty).Replace("}", string.Empty));
            }

            // Join values together as underscore-separated values.
            builder = builder.AppendJoin('_', names);
            // Always force the primary file extension based on the file on disk
            builder.Append(Path.GetExtension(logicalFileName));

            // If there are invalid characters, replace them with a bottom underscore dash
            if (builder.ToString().IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                // Every invalid character, including the spaces' neighbours such as path
                // separators, becomes '_'; a space placeholder stays as it is.
                foreach (char c in Path.GetInvalidFileNameChars())
                    builder = builder.Replace(c, '_');
            }

            // If we still got a file name without an extension, this could be an issue in
            // recording the name of the file, so we take the extension based on the passed in
            // logical file name.
            if (string.IsNullOrEmpty(Path.GetExtension(builder.ToString())) == true)
            {
                // This only takes effect when the logical file name has no extension, in which
                // case nothing is appended.
                builder.Append(Path.GetExtension(logicalFileName));
            }
            // Return the whole thing.
            return builder.ToString();
        }

        /// <summary>Provides the maximum file name length.</summary>
        /// <remarks>https://docs.microsoft.com/en-us/windows/win32/fileio/maximum-file-path-limitation</remarks>
        public const int MaxAbsoluteFileNameLegth = 250;

        /// <summary>
        /// Example: a 260-character path in a 100-character folder with ".pdf" keeps the first
        /// 250-100-4-1=145 characters of the name.
        /// </summary>
        public static string TrimFileName(string fileName)
        {
            // Paths shorter than the limit are returned unchanged.
            if (fileName.Length < MaxAbsoluteFileNameLegth)
                return fileName;

            string folderName = Path.GetDirectoryName(fileName);
            // When the folder path alone reaches the limit, shortening the name cannot help, so
            // the path is returned unchanged.
            if (folderName.Length >= MaxAbsoluteFileNameLegth)
                return fileName;
            string shortName = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);

            // The extra 1 makes room for the separator that Path.Combine inserts.
            int allowedLen = MaxAbsoluteFileNameLegth - folderName.Length - extension.Length - 1;
            if (allowedLen <= 0)
                return fileName;
            return Path.Combine(folderName, shortName.Substring(0, Math.Min(allowedLen, shortName.Length)) + extension);
        }
    }
}
