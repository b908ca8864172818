/*
 * Identifies a queue field by its Guid id and its name.
 */
using System;

namespace FolderMonitor.Workflow.Models
{
    public class QueueField
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
