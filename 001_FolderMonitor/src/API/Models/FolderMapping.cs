/*
 * API shape of a folder-to-queue link, copying folder name, queue id and queue name from a
 * MonitoredFolder.
 */
#region Using Directives

using System.ComponentModel.DataAnnotations;

using FolderMonitor.Intake.Models;
using FolderMonitor.Configuration.Models;

#endregion

namespace FolderMonitor.API.Models
{
    public class FolderMapping
    {
        /// <summary>
        /// Chains to the folder constructor with null, so all three properties start as null.
        /// </summary>
        public FolderMapping() : this((MonitoredFolder)null)
        { }

        public FolderMapping(MonitoredFolder folder)
        {
            FolderName  = folder?.FolderName;
            QueueId     = folder?.QueueId;
            QueueName   = folder?.QueueName;
        }

        public string FolderName
        { get; set; }
        
        public string QueueId 
        { get; set; }

        public string QueueName
        { get; set; }
    }
}
