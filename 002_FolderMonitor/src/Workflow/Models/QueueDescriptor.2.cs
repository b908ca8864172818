/*
 * Plain queue model with an id, a name, fields and a retention setting.
 */
using System.Collections.Generic;

namespace FolderMonitor.Workflow.Models
{
    public class QueueDescriptor
    {
        public QueueDescriptor() : this(null) { }
        public QueueDescriptor(QueueDescriptor descriptor)
        {
            this.Id = descriptor?.Id;
            this.Name = descriptor?.Name;
            // Falls back to an empty list, so Fields is never null after construction. The
            // source's list is shared by reference, and the retention setting is not copied here.
            this.Fields = descriptor?.Fields ?? new List<QueueField>();
        }

        public List<QueueField> Fields { get; set; } = new List<QueueField>();

        public string Id { get; set; }

        public string Name { get; set; }

        public FolderMonitorRetentionSetting FolderMonitorRetentionSetting { get; set; }
    }
}
