/*
 * Describes the source of an intake submission. The application name and a fixed version string
 * are computed, and callers set the ids and properties.
 */
using FolderMonitor.Configuration;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace FolderMonitor.Workflow.Models
{
    public class IntakeSourceMetadata
    {
        public string ApplicationName => ConfigurationConstants.FullApplicationName;
        public string ApplicationVersion => "1.0.0";
        public string SourceId { get; set; }
        public string ProcessId { get; set; }
        /// <summary>
        /// QueueId is the only property marked Required for data-annotation validation.
        /// </summary>
        [Required]
        public string QueueId { get; set; }
        public string FolderId { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
