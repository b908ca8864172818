using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using FolderMonitor.Configuration;
using Microsoft.Extensions.Configuration;
using Xunit;

// Both programs keep their settings in one shared folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderMonitor.Tests;

/// <summary>
/// Points LocalApplicationData at a folder of the test run's own and builds the programs'
/// configuration the way their Program.Main does.
/// </summary>
public static class TestEnvironment
{
    public const string SampleToken =
        "eyJhbGciOiJub25lIiwidHlwIjoiSldUIn0.eyJzdWIiOiJzYW1wbGUtdXNlciIsImh0dHBzOi8vcmVmZXJyYWwuY29uY29yZC5uZXQvYWNjb3VudC1pZCI6IjUzNDMzNzRiLTYxYjctNGNmZS04ZjEyLTAxYTI2ZjVlZTMzMSJ9.";
    public const string SampleApiKey = "sample-api-key";
    public const string PayablesQueueId = "A9C1E2D34F5B46A7B8C9D0E1F2A3B4C5";

    public static readonly string Root = Path.Combine(Path.GetTempPath(), "folder-monitor-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>LocalApplicationData for the run: the programs keep settings, keys and logs below it.</summary>
    public static string DataPath => Path.Combine(Root, "data");

    // The folder must exist, or the runtime answers an empty LocalApplicationData path.
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(DataPath).FullName);

    /// <summary>Removes every stored setting, key and log so each test starts as a new user.</summary>
    public static void Reset()
    {
        foreach (var folder in Directory.GetDirectories(DataPath))
            Directory.Delete(folder, true);
    }

    /// <summary>A new empty folder for a test's monitored folders.</summary>
    public static string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>Reads a program's appsettings.json, overrides some keys and hands the result to ConfigurationFiles.</summary>
    public static IConfigurationRoot Configuration(string program, params (string Key, string Value)[] overrides)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, program, "appsettings.json"))
            .AddInMemoryCollection(overrides.Select(o => new KeyValuePair<string, string?>(o.Key, o.Value)))
            .Build();
        ConfigurationConstants.ConfigurationFiles.Initialize(configuration);
        return configuration;
    }
}

/// <summary>
/// Runs the workflow service stand-in in this process on a free loopback port, with its own copy
/// of the sample data.
/// </summary>
public sealed class WorkflowServiceHost
{
    private WorkflowServiceHost(string address, string dataFolder)
    {
        Address = address;
        DataFolder = dataFolder;
    }

    public string Address { get; }

    public string DataFolder { get; }

    public string ReceivedFolder => Path.Combine(DataFolder, "received");

    public (string Key, string Value)[] Settings => [("Workflow:Address", Address), ("Workflow:IntakeAddress", Address)];

    public static WorkflowServiceHost Start()
    {
        var dataFolder = TestEnvironment.NewFolder("workflow");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), Path.Combine(dataFolder, "sample-data.json"));
        Directory.CreateDirectory(Path.Combine(dataFolder, "files"));
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "files")))
            File.Copy(file, Path.Combine(dataFolder, "files", Path.GetFileName(file)));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var address = $"http://127.0.0.1:{port}/";
        MethodInfo entryPoint = Assembly.Load("WorkflowService").EntryPoint!;
        string[] args = ["--urls", address, "--Data", Path.Combine(dataFolder, "sample-data.json"), "--Logging:LogLevel:Default", "Warning"];
        _ = Task.Run(() => entryPoint.Invoke(null, [args]));

        using var client = new HttpClient();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                client.GetAsync(address + "api/folder-monitor/file-types").GetAwaiter().GetResult();
                return new WorkflowServiceHost(address, dataFolder);
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }

        throw new InvalidOperationException("The workflow service stand-in did not start.");
    }
}
