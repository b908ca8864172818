/*
 * Holds the timing and batching options for the background tasks. Setters store any value as
 * given, and getters clamp it to the fixed bounds or fall back to a default, so a value read back
 * can differ from the one set.
 */
using System;

namespace FolderMonitor.Services
{
    public class ProcessingSettings
    {
        /// <summary>
        /// The backing fields start at defaults that already lie within the bounds the getters
        /// enforce.
        /// </summary>
        private TimeSpan processInterval = TimeSpan.FromSeconds(5);
        private TimeSpan archiveInterval = TimeSpan.FromMinutes(1);
        private TimeSpan updateInterval = TimeSpan.FromMinutes(1);
        private TimeSpan retrievalInterval = TimeSpan.FromSeconds(10);
        private int retrievalDocumentBatchCount = 10;
        private int parallelDownloadCount = 1;

        private string sortOrder = "ASC";

        public TimeSpan MinimumUpdateInterval => TimeSpan.FromMinutes(1);
        public TimeSpan UpdateInterval
        {
            // The raw value is kept, and only the result is raised. A value set to 30 seconds
            // reads as 1 minute, the same as the default.
            get => updateInterval < MinimumUpdateInterval ? MinimumUpdateInterval : updateInterval;
            set => updateInterval = value;
        }

        public TimeSpan MinimumArchiveInterval => TimeSpan.FromSeconds(1);
        public TimeSpan ArchiveInterval
        {
            get => archiveInterval < MinimumArchiveInterval ? MinimumArchiveInterval : archiveInterval;
            set => archiveInterval = value;
        }

        public TimeSpan MinimumProcessInterval => TimeSpan.FromSeconds(1);
        public TimeSpan ProcessInterval
        {
            get => processInterval < MinimumProcessInterval ? MinimumProcessInterval : processInterval;
            set => processInterval = value;
        }

        public TimeSpan MinimumRetrievalInterval => TimeSpan.FromSeconds(5);
        public TimeSpan RetrievalInterval 
        {
            // The retrieval interval has a higher floor than the other intervals: 2 seconds reads
            // as 5.
            get => retrievalInterval < MinimumRetrievalInterval ? MinimumRetrievalInterval : retrievalInterval;
            set => retrievalInterval = value;
        }

        public int MinimumRetrievalDocumentBatchCount => 10;

        public int MaximumRetrievalDocumentBatchCount => 250;

        /// <summary>
        /// Clamped to the range 10 to 250. Setting 3 reads as 10, setting 300 reads as 250, and 100
        /// is returned as is.
        /// </summary>
        public int RetrievalDocumentBatchCount
        {
            get
            {
                if (retrievalDocumentBatchCount < MinimumRetrievalDocumentBatchCount)
                    return MinimumRetrievalDocumentBatchCount;

                if (retrievalDocumentBatchCount > MaximumRetrievalDocumentBatchCount)
                    return MaximumRetrievalDocumentBatchCount;

                return retrievalDocumentBatchCount;
            }
            set => retrievalDocumentBatchCount = value;
        }

        public int MinimumParallelDownloadCount => 1;

        public int MaximumParallelDownloadCount => 25;

        /// <summary>
        /// Clamped to the range 1 to 25, so 0 or a negative value reads as 1 and 40 reads as 25.
        /// </summary>
        public int ParallelDownloadCount
        {
            get
            {
                if (parallelDownloadCount < MinimumParallelDownloadCount)
                    return MinimumParallelDownloadCount;

                if (parallelDownloadCount > MaximumParallelDownloadCount)
                    return MaximumParallelDownloadCount;

                return parallelDownloadCount;
            }
            set => parallelDownloadCount = value;
        }

        public string DefaultSortOrder => "ASC";
        public string SortOrder
        {
            // A null, empty or whitespace value reads as "ASC", but any other text is passed
            // through without a check.
            get => string.IsNullOrWhiteSpace(sortOrder) ? DefaultSortOrder : sortOrder;
            set => sortOrder = value;
        }
    }
}
