namespace FolderMonitor.Logging;

/// <summary>Accessor for the program's own system log files.</summary>
public interface ISystemLogFileAccessor : ILogFileAccessor
{
}
