/*
 * Base for folder descriptions tied to a queue. The constructor requires a non-blank queue ID,
 * queue name and folder name, and requires the folder name to be a single path segment. It then
 * stores the three values as read-only. Subclasses report their kind through Type, and every
 * folder derives the same relative log path from the shared log folder name and log file name.
 */
using FolderMonitor.Intake.Models;
using FolderMonitor.Retrieval.Models;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace FolderMonitor.Configuration.Models;

/// <summary>Base class for folders that can be monitored by the application.</summary>
public abstract class MonitoredFolder
{
    public const string LogFolderName      = "[Logs]";

    protected MonitoredFolder(
            string queueId,
            string queueName,
            string folderName)
    {
        if (string.IsNullOrWhiteSpace(queueId))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueId));
        }

        if (string.IsNullOrWhiteSpace(queueName))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueName));
        }

        if (string.IsNullOrWhiteSpace(folderName))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(folderName));
        }

        // Both separator characters of the current platform are rejected, so "a/b" fails
        // everywhere. "a\b" fails on Windows, but passes on systems where backslash is not a
        // separator.
        if (folderName.Contains(Path.DirectorySeparatorChar) || folderName.Contains(Path.AltDirectorySeparatorChar))
        {
            throw new ArgumentException("Value must not contain any path elements.", nameof(folderName));
        }

        QueueId     = queueId;
        QueueName   = queueName;
        FolderName  = folderName;
    }

    /// <summary>
    /// Excluded from JSON and XML serialization because each subclass computes it rather than
    /// storing it.
    /// </summary>
    [JsonIgnore]
    [XmlIgnore]
    public abstract MonitoredFolderType Type { get; }

    /// <summary>The name of this folder.</summary>
    public string FolderName { get; }

    /// <summary>The unique ID of this folder's parent queue.</summary>
    public string QueueId   { get; }

    /// <summary>The name of this queue.</summary>
    public string QueueName { get; }

    [JsonIgnore]
    public string LogFileName => "log-.txt";

    [JsonIgnore]
    public string LogFilePath => Path.Combine(LogFolderName, LogFileName);
}
