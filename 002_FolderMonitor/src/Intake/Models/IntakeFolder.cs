/*
 * Represents a monitored queue folder of the intake kind. Both constructors pass the queue id,
 * name and folder name to MonitoredFolder. The Queue overload maps Id, Name and FolderName
 * directly.
 */
using FolderMonitor.Configuration.Models;
using FolderMonitor.Workflow.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FolderMonitor.Intake.Models
{
    public class IntakeFolder : MonitoredFolder
    {
        /// <summary>
        /// This is the same folder name that IntakeFileJob.ArchivePath uses as its root.
        /// </summary>
        public const string ArchiveFolderName = "[Archive]";

        #region Constructors

            [JsonConstructor]
            public IntakeFolder(string queueId, string queueName, string folderName) : base(queueId, queueName, folderName)
            { }

            public IntakeFolder(Queue queue) : base(queue.Id, queue.Name, queue.FolderName)
            { }

        #endregion
        #region Properties

            public override MonitoredFolderType Type
            {
                get { return MonitoredFolderType.Intake; }
            }

        #endregion
    }
}
