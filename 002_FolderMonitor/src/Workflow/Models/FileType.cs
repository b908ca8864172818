namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties of a file type accepted by Intake.
    /// </summary>
    public class FileType
    {
        /// <summary>
        /// Gets or sets the name of the file type.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the file extension for the file type.
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets the set of file extensions which are also recognized as belonging
        /// to the file type.
        /// </summary>
        public string[] AlternateExtensions { get; set; } = new string[0];
    }
}
