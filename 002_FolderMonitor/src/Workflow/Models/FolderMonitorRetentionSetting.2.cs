/*
 * Archive and delete flags carried by a queue descriptor as its retention setting.
 */
namespace FolderMonitor.Workflow.Models
{
    public class FolderMonitorRetentionSetting
    {
        public bool IsArchive { get; set; }
        public bool IsDelete { get; set; }
    }
}
