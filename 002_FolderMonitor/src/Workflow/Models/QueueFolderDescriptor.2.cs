using System;

namespace FolderMonitor.Workflow.Models
{
  /// <summary>
  /// Represents a tree view node for workflow queue folders.
  /// </summary>
  public class QueueFolderDescriptor
  {
    /// <summary>
    /// Flat folder record; the tree shape comes only from ParentId links.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ParentId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The Name made safe for use as a local folder name; a null Name gives an empty string.
    /// </summary>
    public string FolderName => Queue.GetSafePathName(this.Name);
  }
}
