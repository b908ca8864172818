/*
 * API view of a retrieval folder link, adding flattening, file-name pattern, override paths, queue
 * fields and a retention setting to the base folder mapping.
 */
#region Using Directives

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using FolderMonitor.Intake.Models;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;

using FolderMonitor.Workflow.Models;

#endregion

namespace FolderMonitor.API.Models
{
    public class RetrievalFolderMapping : FolderMapping
    {
        public RetrievalFolderMapping() : this((RetrievalFolder)null)
        { }

        /// <summary>
        /// Fields starts empty and is not filled by either constructor.
        /// </summary>
        public List<QueueField> Fields { get; set; } = new List<QueueField>();

        /// <summary>
        /// The base parameterless constructor runs first and sets the three shared properties to
        /// null, so they are copied again from the retrieval folder.
        /// </summary>
        public RetrievalFolderMapping(RetrievalFolder folder)
        {
            FolderName             = folder?.FolderName;
            QueueId                = folder?.QueueId;
            QueueName              = folder?.QueueName;

            IsFlattenFolders       = folder?.IsFlattenFolders ?? false;
            FileNamePattern        = folder?.FileNamePattern;
            OverrideRetrievalPath  = folder?.OverrideRetrievalPath;
        }

        public bool IsFlattenFolders 
        { get; set; }
        
        public string FileNamePattern 
        { get; set; }

        public List<string> OverrideRetrievalPath
        { get; set; }

        /// <summary>
        /// The retention setting is not set by the constructors and stays null until assigned.
        /// </summary>
        public FolderMonitorRetentionSetting FolderMonitorRetentionSetting
        {get; set;}

    }
}
