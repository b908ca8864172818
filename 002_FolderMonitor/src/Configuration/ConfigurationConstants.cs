/*
 * Holds fixed product naming, version and log file values, plus a nested holder that exposes three
 * data file names read from application configuration. The nested holder keeps one shared
 * configuration reference, so Initialize must run before any of its properties are read. Reading
 * them earlier dereferences a null reference and throws.
 */
using FolderMonitor.Configuration.Models;

namespace FolderMonitor.Configuration;

/// <summary>Constants used by configuration components.</summary>
public static class ConfigurationConstants
{
    public const string ApplicationVersion     = "3.1.0";

    public const string ProductName           = "DORVIFEN";
    public const string ApplicationName       = "Folder Monitor";
    public const string DefaultLogFileName    = "log-.txt";

    public const string DefaultLogFileNameSearchPattern = "*.txt";

    public const string DisabledFolderFileName = "folder-disabled.txt";

    /// <summary>
    /// Combines ProductName and ApplicationName with " - " between them.
    /// </summary>
    public static readonly string FullApplicationName = $"{ProductName} - {ApplicationName}";

    /// <summary>Persisted data files.</summary>
    public static class ConfigurationFiles
    {
        private static Microsoft.Extensions.Configuration.IConfiguration? _configuration;

        public static void Initialize(
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Each access reads the configuration again, and a key that is absent yields null.
        /// </summary>
        public static string? User     => _configuration!["ConfigurationFiles:User"];
        public static string? Queues   => _configuration!["ConfigurationFiles:Queues"];
        public static string? Monitor  => _configuration!["ConfigurationFiles:Monitor"];
    }
}
