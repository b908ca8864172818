using System.Runtime.InteropServices;

namespace FolderMonitor.Platform;

/// <summary>Interface for values that identify the runtime environment.</summary>
public interface ILocalEnvironment
{
    /// <summary>The platform the application is currently running on</summary>
    OSPlatform Platform { get; }

    /// <summary>Whether the application is a windows service or not</summary>
    bool RunAsService { get; }

    /// <summary>The directory that will be used for Monitor program data</summary>
    string DataPath { get; }

    /// <summary>The directory that will be used for Monitor config</summary>
    string ConfigurationPath { get; }

    /// <summary>The directory that will be used for data protection keys</summary>
    string KeyPath { get; }

    /// <summary>The directory that will be used for Monitor logs</summary>
    string LogPath { get; }
}
