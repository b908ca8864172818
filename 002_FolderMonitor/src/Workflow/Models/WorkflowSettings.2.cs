/*
 * Holds the base addresses of the Workflow API and of its intake API, each with a default.
 */
using System;

namespace FolderMonitor.Workflow.Models
{
    public class WorkflowSettings
    {
        public Uri Address { get; set; } = new Uri("https://rmapi.docflow.example/");
        public Uri IntakeAddress { get; set; } = new Uri("https://nsapi.docflow.example/");
    }
}
