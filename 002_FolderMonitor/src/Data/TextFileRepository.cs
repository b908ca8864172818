using FolderMonitor.Platform;
using System.Text;

namespace FolderMonitor.Data;

/// <summary>Repository abstraction of an on-disk text file.</summary>
/// <typeparam name="T">Type of data for file contents.</typeparam>
public abstract class TextFileRepository<T> : FileRepository<T, string?>
    where T : class
{
    protected TextFileRepository(
            ILocalEnvironment environment,
            string fileName)
        : base(environment, fileName)
    { }

    protected override string? ReadFileContent(Stream stream)
    {
        // NOTE: stream is externally owned, hence leaveOpen
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true);

        return reader.ReadToEnd();
    }

    protected override void WriteFileContent(Stream stream, string? content)
    {
        // Writes UTF-8 without a byte order mark; the reader detects a mark if present, so both
        // forms read back. The caller's stream stays open.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true);

        writer.Write(content);
        writer.Flush();
    }
}
