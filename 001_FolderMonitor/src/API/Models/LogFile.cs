/*
 * Describes one log file for API responses, built from a LogFileDescriptor and the log type given.
 */
using System;
using System.IO;

using FolderMonitor.Logging;
using FolderMonitor.Logging.Models;

namespace FolderMonitor.API.Models
{
    public class LogFile
    {
        /// <summary>
        /// Without a descriptor, Type defaults to System and the strings stay null.
        /// </summary>
        public LogFile() : this((LogFileDescriptor)null, LogFileTypes.System)
        { }

        public LogFile(LogFileDescriptor descriptor, LogFileTypes type)
        {
            CategoryId      = descriptor?.CategoryId;
            CategoryName    = descriptor?.CategoryName;

            // Only the file name is kept, so the directory never reaches the client; a path of
            // logs/app.log gives app.log.
            Name            = (descriptor != null) ? Path.GetFileName(descriptor.Path) : null;
            // A missing descriptor gives DateTime.MinValue.
            LastModified    = descriptor?.LastModified ?? DateTime.MinValue;
            Type            = type;
        }

        public LogFileTypes Type
        { get; set; }
        
        public string CategoryName
        { get; set; }

        public string CategoryId 
        { get; set; }

        public string Name
        { get; set; }

        public DateTime LastModified
        { get; set; }
    }
}
