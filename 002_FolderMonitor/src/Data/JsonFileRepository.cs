using FolderMonitor.Platform;

namespace FolderMonitor.Data;

/// <summary>Repository abstraction of an on-disk JSON file.</summary>
/// <typeparam name="T">Type of data for file contents.</typeparam>
public class JsonFileRepository<T>
    : TextFileRepository<T>
    where T : class
{
    public JsonFileRepository(ILocalEnvironment environment, string fileName)
        : base(environment, fileName)
    { }

    /// <summary>
    /// Both directions use Newtonsoft's default settings, so the file format follows its defaults
    /// for names and nulls.
    /// </summary>
    protected override string SerializeObject(T value) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(value);

    protected override T? DeserializeObject(
        string content) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<T>(content);
}
