namespace FolderMonitor.Logging.Models
{
    using System;
    using System.IO;

    /// <summary>
    /// A strongly-typed interface not only for the file system
    /// information, but for parsed information determined via the file name.
    /// </summary>
    public class LogFileDescriptor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogFileDescriptor"/> class.
        /// </summary>
        /// <param name="path">
        /// The absolute path to the log file.
        /// </param>
        /// <param name="categoryId">
        /// The identifier of the queue that owns the log file.
        /// </param>
        /// <param name="categoryName">
        /// The name of queue that owns the log file.
        /// </param>
        public LogFileDescriptor(string path, string? categoryId = null, string? categoryName = null)
        {
            // The file must exist when the descriptor is built. Callers that list files and then
            // construct descriptors can throw if a file disappears in between.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(path));
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The log file does not exist.", path);
            }

            this.Path = path;
            // Missing category values become empty strings, so these properties are never null.
            this.CategoryName = categoryName ?? string.Empty;
            this.CategoryId = categoryId ?? string.Empty;
            // Captured once in local time. Later writes to the file do not update it.
            this.LastModified = File.GetLastWriteTime(path);
        }

        /// <summary>
        /// Gets the name of the queue that owns the log file.
        /// </summary>
        public string CategoryName { get; }

        /// <summary>
        /// Gets the identifier of the queue that owns the log file.
        /// </summary>
        public string CategoryId { get; }

        /// <summary>
        /// Gets the absolute path to the log file.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Gets the timestamp on the file in the file system.
        /// </summary>
        public DateTime LastModified { get; }
    }
}
