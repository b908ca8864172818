using System;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties needed to configure the workflow client.
    /// </summary>
    public class WorkflowSettings
    {
        /// <summary>
        /// Gets or sets the address to be used when routing requests to the workflow API.
        /// </summary>
        public Uri Address { get; set; } = new Uri("https://nsapi.example/");

        /// <summary>
        /// Gets teh address to be used when routing requests to the Intake API.
        /// </summary>
        public Uri IntakeAddress { get; set; } = new Uri("https://nsapi.example/");
    }
}
