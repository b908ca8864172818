using System;
using System.IO;
using FolderMonitor.Platform;
using System.Threading;

namespace FolderMonitor.Data
{
    /// <summary>
    /// Abstract file repository class which handles common file locking and arbitrary generic file serialization.
    /// </summary>
    /// <typeparam name="TEntity">Entity to serialize</typeparam>
    /// <typeparam name="TFileContent">Expected content of file after reading</typeparam>
    public abstract class FileRepository<TEntity, TFileContent> : IRepository<TEntity>
        where TEntity : class
    {
        /// <summary>
        /// Backoff is linear: 25 ms × attempt between tries. Nineteen waits add up to 4,750 ms
        /// before the method gives up with InvalidOperationException.
        /// </summary>
        private const int MaxAttempts = 20;
        private const int BaseDelayMs = 25;

        #region Constructors

        protected FileRepository(ILocalEnvironment environment, string fileName)
        {
            if (environment is null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException($"Value cannot be null or whitespace.", nameof(fileName));
            }

            FilePath = Path.Combine(environment.ConfigurationPath, fileName);
        }

        #endregion
        #region Core Implementation

        /// <summary>
        /// Read the file content.
        /// </summary>
        /// <param name="stream">Stream to read content from.</param>
        /// <returns>An object of <typeparamref name="TFileContent" /></returns>
        protected abstract TFileContent ReadFileContent(Stream stream);

        /// <summary>
        /// Write the content to a file.
        /// </summary>
        /// <param name="stream">Stream to write content to.</param>
        /// <param name="content">Serialized entity content </param>
        protected abstract void WriteFileContent(Stream stream, TFileContent content);

        /// <summary>
        /// Serialize an object to file content.
        /// </summary>
        /// <param name="value">The public value to serialize.</param>
        protected abstract TFileContent SerializeObject(TEntity value);

        /// <summary>
        /// Deserialize file content to an object.
        /// </summary>
        /// <param name="content">Text file content</param>
        /// <returns>A generic entity to return to the caller.</returns>
        protected abstract TEntity DeserializeObject(TFileContent content);

        #endregion
        #region Files

        /// <summary>
        /// The path to the file lock.
        /// </summary>
        private string LockPath => FilePath + ".lock";

        /// <summary>
        /// The path to the temporary file used while writing.
        /// </summary>
        private string TempPath => FilePath + ".tmp";

        /// <summary>
        /// The file sits under the environment's configuration path. Its ".lock" and ".tmp"
        /// siblings live in the same folder.
        /// </summary>
        public string FilePath { get; }

        public bool FileExists => File.Exists(FilePath);

        /// <summary>
        /// Execute the provided action while holding an exclusive file lock.
        /// Works across threads and async continuations because it does not rely
        /// on thread identity.
        /// </summary>
        private T WithLock<T>(Func<T> action)
        {
            IOException lastError = null;
            // The lock file sits beside the settings file, so its folder must exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(LockPath));

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                FileStream lockStream = null;

                try
                {
                    // The lock is a separate file opened with FileShare.None, so it excludes other
                    // processes as well as threads. The lock file is left in place after release.
                    lockStream = new FileStream(
                        LockPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (IOException ex) when (IsFileSharingViolation(ex))
                {
                    lastError = ex;

                    if (attempt < MaxAttempts)
                    {
                        Thread.Sleep(BaseDelayMs * attempt);
                    }

                    continue;
                }

                using (lockStream)
                {
                    return action();
                }
            }

            throw new InvalidOperationException(
                $"Unable to acquire file lock for '{FilePath}' after {MaxAttempts} attempts.",
                lastError);
        }
        private static bool IsFileSharingViolation(IOException ex)
        {
            // The low 16 bits of HResult carry the Win32 error code; 32 and 33 are the sharing and
            // lock violations. On Linux a locked file gives the errno instead: 11 (EAGAIN).
            int hResultCode = ex.HResult & 0xFFFF;

            return hResultCode == 32 ||  // ERROR_SHARING_VIOLATION
                   hResultCode == 33 ||  // ERROR_LOCK_VIOLATION
                   hResultCode == 11;    // EAGAIN
        }

        private TEntity ReadContent(TEntity defaultValue)
        {
            if (!File.Exists(FilePath))
            {
                return defaultValue;
            }

            using var stream = new FileStream(
                FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            var rawValue = this.ReadFileContent(stream);

           // A null or whitespace-only payload is treated like a missing file and returns
           // defaultValue.
           return ContentIsEmpty(rawValue)
                ? defaultValue
                : this.DeserializeObject(rawValue);
        }

        private void WriteContent(TFileContent content)
        {
            var directory = Path.GetDirectoryName(FilePath);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Content goes to the temp file first, so readers never see a half-written target.
            using (var tempStream = new FileStream(
                TempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                WriteFileContent(tempStream, content);

                // Ensure data hits disk before replacing target.
                tempStream.Flush(true);
            }

            // Atomic swap.
            if (File.Exists(FilePath))
            {
                // The replace happens only after the temp file is fully flushed. No backup is
                // kept, and the final true ignores metadata merge errors.
                File.Replace(TempPath, FilePath, null, true);
            }
            else
            {
                File.Move(TempPath, FilePath);
            }
        }

        #endregion
        #region IData

        /// <summary>
        /// Read the file content and return a deserialized version of the content.
        /// </summary>
        /// <param name="defaultValue">Entity default value when content hasn't been set.</param>
        /// <returns>An instance of an <typeparamref name="TEntity"/>.</returns>
        public TEntity Read(TEntity defaultValue = default)
        {
            return WithLock(() =>
            {
                return ReadContent(defaultValue);
            });
        }

        public void Write(TEntity value)
        {
            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            WithLock<object>(() =>
            {
                this.WriteContent(this.SerializeObject(value));
                return null;
            });
        }

        /// <summary>
        /// Read and write data in a thread safe manner, for concurrent updates
        /// </summary>
        /// <param name="updateFunc">The action to perform.</param>
        /// <param name="defaultValue">Entity default value when content hasn't been set, for read.</param>
        public TEntity Modify(Func<TEntity, TEntity> updateFunc, TEntity defaultValue = default)
        {
            if (updateFunc is null)
            {
                throw new ArgumentNullException(nameof(updateFunc));
            }

            return WithLock(() =>
            {
                var current = ReadContent(defaultValue);
                var updated = updateFunc(current);

                // A null result from updateFunc skips the write but is still returned to the
                // caller.
                if (updated is not null)
                {
                    WriteContent(SerializeObject(updated));
                }

                return updated;
            });
        }

        public void Delete()
        {
            WithLock<object>(() =>
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }

                return null;
            });
        }

        public DateTime? GetLastModifiedTime()
        {
            // Returns the UTC write time, or null when the file does not exist, so a cache over a
            // deleted file is not taken as valid.
            return FileExists ? File.GetLastWriteTimeUtc(FilePath) : null;
        }

        private static bool ContentIsEmpty(TFileContent content)
        {
            if (content is string text)
                return string.IsNullOrWhiteSpace(text);

            return content is null;
        }

        #endregion
    }
}
