using Newtonsoft.Json;

namespace FolderMonitor.Retrieval.Models
{
    /// <summary>
    /// Association of the queue identifier and original folder URI that a document was located in.
    /// </summary>
    public class RetrievalDocumentDetails
    {
        /// <summary>
        /// Id is not annotated nullable and has no initializer, so it is null until deserialization
        /// sets it.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "queueId")]
        public string? QueueId { get; set; }

        /// <summary>
        /// A missing or null folderId in JSON deserializes to Guid.Empty.
        /// </summary>
        [JsonProperty(PropertyName = "folderId")]
        public Guid FolderId { get; set; }

        [JsonProperty(PropertyName = "status")]
        public string? Status { get; set; }

        [JsonProperty(PropertyName = "files")]
        public List<RetrievalFileDetails> Files { get; set; } = new List<RetrievalFileDetails>();
    }
}
