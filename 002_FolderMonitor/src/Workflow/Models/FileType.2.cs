/*
 * Names a file type together with its primary extension and any alternate extensions.
 */
namespace FolderMonitor.Workflow.Models
{
    public class FileType
    {
        public string Name { get; set; } = null;
        public string Extension { get; set; } = null;
        public string[] AlternateExtensions { get; set; } = new string[0];
    }
}
