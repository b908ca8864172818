using System;

namespace FolderMonitor.Services
{
    /// <summary>
    /// Contains settings that control the behavior of the file processing and retrieval services.
    /// </summary>
    public class ProcessingSettings
    {
        /// <summary>
        /// Defaults apply until a setter overrides them; the getters still clamp both defaults and
        /// overrides to each minimum.
        /// </summary>
        private TimeSpan processInterval = TimeSpan.FromSeconds(5);
        private TimeSpan archiveInterval = TimeSpan.FromMinutes(1);
        private TimeSpan updateInterval = TimeSpan.FromMinutes(1);
        private TimeSpan retrievalInterval = TimeSpan.FromSeconds(10);
        private int retrievalDocumentBatchCount = 10;
        private int parallelDownloadCount = 1;
        private string sortOrder = "ASC";

        /// <summary>
        /// Gets or sets the interval for folder updates.
        /// Cannot be less than <see cref="MinimumUpdateInterval"/>.
        /// </summary>
        public TimeSpan MinimumUpdateInterval => TimeSpan.FromMinutes(1);
        public TimeSpan UpdateInterval
        {
            // Clamping happens on read, so a stored value below one minute reads back as one
            // minute while the field keeps what was set.
            get => updateInterval < MinimumUpdateInterval ? MinimumUpdateInterval : updateInterval;
            set => updateInterval = value;
        }

        /// <summary>
        /// Gets or sets the interval for folder archive monitoring.
        /// Cannot be less than <see cref="MinimumArchiveInterval"/>.
        /// </summary>
        public TimeSpan MinimumArchiveInterval => TimeSpan.FromSeconds(1);
        public TimeSpan ArchiveInterval
        {
            // An archive interval of zero or a negative value reads as one second.
            get => archiveInterval < MinimumArchiveInterval ? MinimumArchiveInterval : archiveInterval;
            set => archiveInterval = value;
        }

        /// <summary>
        /// Gets or sets the interval for folder processing monitoring.
        /// Cannot be less than <see cref="MinimumProcessInterval"/>.
        /// </summary>
        public TimeSpan MinimumProcessInterval => TimeSpan.FromSeconds(1);
        public TimeSpan ProcessInterval
        {
            // An interval of zero or a negative value reads as one second, so the process loop
            // cannot spin without pause.
            get => processInterval < MinimumProcessInterval ? MinimumProcessInterval : processInterval;
            set => processInterval = value;
        }

        /// <summary>
        /// Gets or sets the interval for monitoring the retrieval queue.
        /// Cannot be less than <see cref="MinimumRetrievalInterval"/>.
        /// </summary>
        public TimeSpan MinimumRetrievalInterval => TimeSpan.FromSeconds(5);
        public TimeSpan RetrievalInterval
        {
            // The stored value is kept as set; for example, two seconds reads back as five.
            get => retrievalInterval < MinimumRetrievalInterval ? MinimumRetrievalInterval : retrievalInterval;
            set => retrievalInterval = value;
        }

        /// <summary>
        /// Gets or sets the number of documents to retrieve during each interval specified in <see cref="RetrievalInterval"/>.
        /// Cannot be less than <see cref="MinimumRetrievalDocumentBatchCount"/> or greater than <see cref="MaximumRetrievalDocumentBatchCount"/>.
        /// </summary>
        public int MinimumRetrievalDocumentBatchCount => 10;
        public int MaximumRetrievalDocumentBatchCount => 250;
        public int RetrievalDocumentBatchCount
        {
            get
            {
                // Clamped into 10..250 on read; for example, 0 reads as 10 and 1000 reads as 250.
                if (retrievalDocumentBatchCount < MinimumRetrievalDocumentBatchCount)
                    return MinimumRetrievalDocumentBatchCount;
                if (retrievalDocumentBatchCount > MaximumRetrievalDocumentBatchCount)
                    return MaximumRetrievalDocumentBatchCount;
                return retrievalDocumentBatchCount;
            }
            set => retrievalDocumentBatchCount = value;
        }

        /// <summary>
        /// Gets or sets the number of parallel threads used during file downloads.
        /// Cannot be less than <see cref="MinimumParallelDownloadCount"/> or greater than <see cref="MaximumParallelDownloadCount"/>.
        /// </summary>
        public int MinimumParallelDownloadCount => 1;
        public int MaximumParallelDownloadCount => 25;
        public int ParallelDownloadCount
        {
            get
            {
                // Clamped into 1..25 on read, so zero or negative values still give one download
                // at a time.
                if (parallelDownloadCount < MinimumParallelDownloadCount)
                    return MinimumParallelDownloadCount;
                if (parallelDownloadCount > MaximumParallelDownloadCount)
                    return MaximumParallelDownloadCount;
                return parallelDownloadCount;
            }
            set => parallelDownloadCount = value;
        }

        /// <summary>
        /// Gets or sets the sort order for file downloads. Can be ASC or DESC.
        /// </summary>
        public string DefaultSortOrder => "ASC";
        public string SortOrder
        {
            // A null, empty or whitespace value reads as "ASC"; any other text is returned
            // unchanged.
            get => !string.IsNullOrWhiteSpace(sortOrder) ? sortOrder! : DefaultSortOrder;
            set => sortOrder = value;
        }
    }
}
