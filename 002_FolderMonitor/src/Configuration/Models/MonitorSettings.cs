using FolderMonitor.Intake.Models;
using FolderMonitor.Retrieval.Models;
using Newtonsoft.Json;
using System.IO;

namespace FolderMonitor.Configuration.Models;

/// <summary>
/// Both computed gates check the disk on every read and are off whenever Banner holds non-blank
/// text, even if Enabled is true. IntakeMaxFileSize is in megabytes, so the default means 100 MB.
/// </summary>
public class MonitorSettings
{
    /// <summary>
    /// The accepted file extensions
    /// User defined, these are an array of file extentions that can be accepted for processing, if
    /// the file doesn't match on of these extensions, it will not be processed.
    /// An example input would be: ["*.png","*.jpg","*.tiff"]
    /// </summary>
    public List<string> FileExtensions { get; set; } = [];

    /// <summary>
    /// The folders to monitor
    /// User defined, each of the folders defined, will be monitored, and any files detected
    /// in each will be processed. All the rules for processing will be determined by the
    /// queue to which that folder is tied.
    /// </summary>
    public List<IntakeFolder> IntakeFolders { get; set; } = [];

    /// <summary>
    /// The folders containing retrieval configs to monitor
    /// User defined, each of the folders defined, will be checked for retrived configs and any
    /// retrieved configs detected will be processed.
    /// </summary>
    public List<RetrievalFolder> RetrievalFolders { get; set; } = [];

    /// <summary>The maximum file size to process in MB.</summary>
    public uint IntakeMaxFileSize { get; set; } = 100; // In MB

    /// <summary>Determines if this monitor (the local Folder Monitor instance) is enabled or not.</summary>
    public bool Enabled { get; set; }

    /// <summary>Provides a calculated view of enabled-ness for Intake and configuration.</summary>
    [JsonIgnore]
    public bool EnabledAndConfigured => !string.IsNullOrWhiteSpace(RootPath) && Directory.Exists(RootPath) && string.IsNullOrWhiteSpace(Banner) && Enabled;

    /// <summary>Provides a calculated view of enabled-ness for retrieval and configuration.</summary>
    [JsonIgnore]
    public bool RetrievalEnabledAndConfigured => !string.IsNullOrEmpty(RetrievalRootPath) && Directory.Exists(RetrievalRootPath) && string.IsNullOrWhiteSpace(Banner) && Enabled;

    /// <summary>Aboslute path to the location of the rules file on disk</summary>
    public string? RootPath { get; set; }

    /// <summary>
    /// Checked with IsNullOrEmpty, unlike RootPath; a whitespace value still fails the gate because
    /// Directory.Exists returns false for it.
    /// </summary>
    public string? RetrievalRootPath { get; set; }

    /// <summary>When set, overrides all other configuration setting.  Folder Monitor and ingestion will not be performed.  Specify a banner to enable this mode.</summary>
    public string? Banner { get; set; }
}
