/*
 * API view of the monitoring settings, copying the switch, paths, size limit, extensions and
 * banner from MonitorSettings.
 */
#region Using Directives

using System.Collections.Generic;

using FolderMonitor.Configuration.Models;

#endregion

namespace FolderMonitor.API.Models
{
    public class Monitoring
    {
        /// <summary>
        /// Passing null gives the defaults: monitoring disabled, a size limit of 100, no extensions
        /// and null paths and banner.
        /// </summary>
        public Monitoring() : this((MonitorSettings)null)
        { }

        public Monitoring(MonitorSettings settings)
        {
            Enabled             = settings?.Enabled             ?? false;
            RootPath            = settings?.RootPath;
            IntakeMaxFileSize   = settings?.IntakeMaxFileSize   ?? 100;
            // FileExtensions is never null here; an empty list stands in when there are no
            // settings.
            FileExtensions      = settings?.FileExtensions      ?? new List<string>();
            RetrievalRootPath   = settings?.RetrievalRootPath;
            Banner              = settings?.Banner;
        }

        public bool Enabled
        { get; set; }

        public string RootPath
        { get; set; }
        
        public List<string> FileExtensions
        { get; set; }

        public uint IntakeMaxFileSize
        { get; set; }

        public string RetrievalRootPath
        { get; set; }

        public string Banner
        { get; set; }
    }
}
