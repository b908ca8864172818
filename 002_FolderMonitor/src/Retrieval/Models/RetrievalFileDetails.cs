using Newtonsoft.Json;

namespace FolderMonitor.Retrieval.Models
{
    /// <summary>
    /// Association of the queue identifier and original folder URI that a document was located in.
    /// </summary>
    public class RetrievalFileDetails
    {
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "format")]
        public string? Format { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        [JsonProperty(PropertyName = "fileName")]
        public string? FileName { get; set; }

        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        [JsonProperty(PropertyName = "status")]
        public string? Status { get; set; }
    }
}
