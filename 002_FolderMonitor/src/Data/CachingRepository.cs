using System;

namespace FolderMonitor.Data
{
    /// <summary>
    /// Caches the last value read and reuses it until the underlying source reports a newer
    /// modification time.
    /// </summary>
    public class CachingRepository<T> : RepositoryDecoratorBase<T>
        where T : class
    {
        private DateTime? lastRead;
        private T cachedValue;

        public CachingRepository(IRepository<T> repository) :
            base(repository)
        { }

        /// <summary>
        /// Determine if the cache is valid based on last read and file modification time.
        /// </summary>
        /// <param name="lastModified">returns the underlying repository's last modified date.</param>
        /// <returns>True if the cache is valid; otherwise, false, should read the source.</returns>
        private bool CacheIsValid(out DateTime? lastModified)
        {
            lastModified = Repository.GetLastModifiedTime();

            if (!lastModified.HasValue)
            {
                // Source doesn't exist, no cache validation.
                return false;
            }

            if (cachedValue is null || !lastRead.HasValue)
            {
                // Nothing cached, can't be valid.
                return false;
            }

            // lastRead holds the source's modification time taken at read time, not the clock
            // time. Any later write to the source makes this false.
            return lastRead >= lastModified;
        }

        /// <summary>
        /// Fetch the underlying store's data with some basic caching.
        /// </summary>
        /// <param name="defaultValue">Default value to use when the store doesn't exist.</param>
        /// <returns>A deserialized version of the stored content.</returns>
        public override T Read(T defaultValue = default)
        {
            if (CacheIsValid(out DateTime? lastModified))
            {
                // Known state, no need to read and deserialize from disk.
                return cachedValue;
            }

            // The modification time is taken before the read. A write that lands during the read
            // leaves a newer time, so the next call reads again.
            lastRead = lastModified;
            return cachedValue = base.Read(defaultValue);
        }

        /// <summary>
        /// Write the state out to the underlying store and clear the cache.
        /// </summary>
        /// <param name="value">The value to write to the underling store.</param>
        public override void Write(T value)
        {
            base.Write(value);

            // Invalidate the cache after concurrent updates are handled by the underlying store.
            cachedValue = default;
            // Cleared after the write, so the next Read always goes to the underlying store.
            lastRead = null;
        }

        /// <summary>
        /// Modify the store's state and clear the cache.
        /// </summary>
        /// <param name="mutator">The transformation to modify the store's state.</param>
        /// <param name="defaultValue">Default value to use when the store doesn't exist.</param>
        /// <returns>The result of the <paramref name="mutator"/>.</returns>
        public override T Modify(Func<T, T> mutator, T defaultValue = default)
        {
            var result = base.Modify(mutator, defaultValue);

            // Invalidate the cache after concurrent updates are handled by the underlying store.
            cachedValue = default;
            lastRead = null;

            return result;
        }
    }
}
