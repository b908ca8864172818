using FolderMonitor.Workflow.Models;
using Newtonsoft.Json;

namespace FolderMonitor.Configuration.Models;

/// <summary>Representation of queue resources accessible by the user.</summary>
public class UserQueues
{
    public List<Queue> Queues { get; set; } = [];
    public int AccountNumber { get; set; }

    public override string ToString()
    {
        // Serializes the whole object, so the output grows with the number of queues.
        return JsonConvert.SerializeObject(this);
    }
}
