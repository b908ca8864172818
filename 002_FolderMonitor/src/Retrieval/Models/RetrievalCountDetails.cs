/*
 * Maps a JSON count reply: a total, a queue id and two document lists. The lists start empty, so a
 * JSON body that omits either key still yields an empty list.
 */
using Newtonsoft.Json;

namespace FolderMonitor.Retrieval.Models
{
    internal class RetrievalCountDetails
    {
        [JsonProperty("totalCount")]
        public long TotalCount { get; set; }

        [JsonProperty("queueId")]
        public string? QueueId { get; set; }

        [JsonProperty("documents")]
        public List<RetrievalDocumentDetails> Documents { get; set; } = new List<RetrievalDocumentDetails>();

        [JsonProperty("referrals")]
        public List<RetrievalDocumentDetails> Referrals { get; set; } = new List<RetrievalDocumentDetails>();
    }
}
