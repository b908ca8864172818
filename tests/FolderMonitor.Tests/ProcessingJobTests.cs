/*
 * Runs the processing program's jobs one at a time against a workflow service hosted in this
 * process, then checks their effects on disk and in the stored settings. For each test, the base
 * class starts that service, clears the stored data, builds the processing container from the
 * program's configuration with the service addresses overridden, signs in, and writes monitor
 * settings for one intake queue. Each test resolves a task and executes it once. The other jobs
 * are usually preceded by the queue update, because they work in the folder tree that the update
 * creates. Archived finds today's archive folder for a disposition.
 */
extern alias Processing;

using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Models;
using FolderMonitor.Platform;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Tasks;
using FolderMonitor.Tasks.Configuration;
using FolderMonitor.Tasks.Intake;
using FolderMonitor.Tasks.Retrieval;
using Microsoft.Extensions.Configuration;
using Xunit;
using ProcessingDependencies = Processing::FolderMonitor.Dependencies;
using ProcessingHost = Processing::FolderMonitor.Services.IProcessingServiceHost;
using ProgramSettings = Processing::FolderMonitor.Settings;

namespace FolderMonitor.Tests;

/// <summary>
/// Builds the container that the processing program builds, signed in and monitoring one intake
/// queue, talking to the workflow service stand-in.
/// </summary>
public abstract class ProcessingTestBase : IDisposable
{
    protected const string QueueId = TestEnvironment.PayablesQueueId;

    /// <summary>
    /// Field initializers run before the constructor body, so the service's address is known by the
    /// time the configuration is built from workflow.Settings.
    /// </summary>
    protected readonly WorkflowServiceHost workflow = WorkflowServiceHost.Start();
    /// <summary>
    /// NewFolder adds a random suffix, so each test gets its own intake and retrieval folders.
    /// </summary>
    protected readonly string intakeRoot = TestEnvironment.NewFolder("intake");
    protected readonly string retrievalRoot = TestEnvironment.NewFolder("retrieval");
    protected readonly IContainer container;

    protected ProcessingTestBase()
    {
        // Reset clears only the data folder. The intake, retrieval and workflow folders created
        // above live beside it under the run root, so they survive the reset.
        TestEnvironment.Reset();
        var configuration = TestEnvironment.Configuration("Processing", workflow.Settings);
        // Each test builds its own container from the Processing appsettings.json, with the
        // workflow addresses pointed at this test's service.
        container = ProcessingDependencies.Configure(configuration.Get<ProgramSettings>());
        SignIn(TestEnvironment.SampleApiKey);
        // Monitoring is enabled for a single queue whose folder name is Accounts_Payable, the
        // folder that QueuePath resolves to, and pdf and png are given as the extensions.
        container.Resolve<IRepository<MonitorSettings>>().Write(new MonitorSettings
        {
            Enabled = true,
            RootPath = intakeRoot,
            RetrievalRootPath = retrievalRoot,
            FileExtensions = ["pdf", "png"],
            IntakeMaxFileSize = 1,
            IntakeFolders = [new IntakeFolder(QueueId, "Accounts Payable", "Accounts_Payable")],
        });
    }

    public void Dispose() => container.Dispose();

    protected string QueuePath => Path.Combine(intakeRoot, "Accounts_Payable");

    /// <summary>
    /// Writes a fixed account with the given key. The refused-key test calls it again to replace
    /// the key written by the constructor.
    /// </summary>
    protected void SignIn(string apiKey) =>
        container.Resolve<IRepository<UserSettings>>().Write(new UserSettings
        {
            AccountId = "5343374b-61b7-4cfe-8f12-01a26f5ee331", CustomerNumber = 10001, AccountNumber = 20001, DisplayName = "Sample User", ApiKey = apiKey,
        });

    /// <summary>
    /// Executes one pass of the task directly with no cancellation, so the task's timer and
    /// schedule play no part.
    /// </summary>
    protected Task Run<T>() where T : ITaskAction => container.Resolve<T>().Execute(CancellationToken.None);

    protected string[] Archived(string disposition)
    {
        // The folder is QueuePath/[Archive]/<disposition>/<local date as yyyy-MM-dd>, searched
        // recursively. A missing folder gives an empty array, so the assertions report no match
        // instead of throwing.
        var folder = Path.Combine(QueuePath, "[Archive]", disposition, DateTime.Now.ToString("yyyy-MM-dd"));
        return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : [];
    }
}

/// <summary>The processing service's jobs.</summary>
public sealed class ProcessingJobTests : ProcessingTestBase
{
    [Fact]
    public async Task QueueUpdateBuildsTheMappedQueuesFolderTreeAndMarksOtherFolders()
    {
        // Retired is a folder that the update is not given. The update keeps it, but marks it with
        // folder-disabled.txt.
        Directory.CreateDirectory(Path.Combine(QueuePath, "Finance", "Retired"));

        await Run<IUserQueueUpdateTask>();

        // Finance/Invoices is created from the queue data the service returns, and it stays
        // unmarked.
        Assert.True(Directory.Exists(Path.Combine(QueuePath, "Finance", "Invoices")));
        Assert.False(File.Exists(Path.Combine(QueuePath, "Finance", "Invoices", "folder-disabled.txt")));
        Assert.True(File.Exists(Path.Combine(QueuePath, "Finance", "Retired", "folder-disabled.txt")));
        Assert.Equal(2, container.Resolve<IRepository<UserQueues>>().Read().Queues.Count);

        // Takes a free loopback port and closes it again, so the address leads to nothing that is
        // listening.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var offlineAddress = $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/";
        closed.Stop();
        // A second container uses the unreachable address. Its update must not mark the existing
        // queue folders as disabled.
        using var offline = ProcessingDependencies.Configure(TestEnvironment.Configuration("Processing", ("Workflow:Address", offlineAddress), ("Workflow:IntakeAddress", offlineAddress)).Get<ProgramSettings>());
        await offline.Resolve<IUserQueueUpdateTask>().Execute(CancellationToken.None);
        Assert.False(File.Exists(Path.Combine(QueuePath, "folder-disabled.txt")));
        Assert.False(File.Exists(Path.Combine(QueuePath, "Finance", "folder-disabled.txt")));
    }

    [Fact]
    public async Task RefusedApiKeyDisablesMonitoringWithTheBanner()
    {
        // Replaces the signed-in key with one that the assertions below show is refused.
        SignIn("revoked-key");

        await Run<IUserQueueUpdateTask>();

        // The refusal is recorded in the stored settings: monitoring is switched off and the
        // banner text is set.
        var settings = container.Resolve<IRepository<MonitorSettings>>().Read();
        Assert.False(settings.Enabled);
        Assert.Equal("You are not authorized", settings.Banner);
    }

    [Fact]
    public async Task IntakeSubmitsAFileAndArchivesItUnderCompletedWhileAnOldZeroByteFileFails()
    {
        await Run<IUserQueueUpdateTask>();
        File.WriteAllText(Path.Combine(QueuePath, "invoice.pdf"), "%PDF-1.4 invoice");
        var empty = Path.Combine(QueuePath, "empty.pdf");
        File.WriteAllBytes(empty, []);
        // Backdating by five minutes makes this an old zero-byte file, the case this test expects
        // to be archived as Failed.
        File.SetLastWriteTimeUtc(empty, DateTime.UtcNow.AddMinutes(-5));

        await Run<IProcessIntakeTask>();

        // The service keeps what it receives under ReceivedFolder, and exactly one copy of the
        // file, with the same content, must be there.
        Assert.Equal("%PDF-1.4 invoice", File.ReadAllText(Directory.GetFiles(workflow.ReceivedFolder, "invoice.pdf", SearchOption.AllDirectories).Single()));
        Assert.Contains(Archived("Completed"), f => File.ReadAllText(f) == "%PDF-1.4 invoice");
        Assert.Contains(Archived("Failed"), f => new FileInfo(f).Length == 0);
        // Only archived copies remain in the queue folder, so both files were moved and not
        // copied.
        Assert.Empty(Directory.GetFiles(QueuePath, "*.pdf", SearchOption.AllDirectories).Where(f => !f.Contains("[Archive]")));
    }

    [Fact]
    public async Task ArchiveRetryArchivesAnArchivePendingJob()
    {
        await Run<IUserQueueUpdateTask>();
        File.WriteAllText(Path.Combine(QueuePath, "scan.pdf"), "submitted earlier");
        // A job that was already submitted and left at ArchivePending is registered directly,
        // skipping intake, with its file placed in the queue folder.
        var job = new IntakeFileJob("scan.pdf", QueueId, QueuePath, null, null, "job-1") { Disposition = IntakeDisposition.ArchivePending };
        var jobs = container.Resolve<IJobManager>();
        jobs.AddPending(job);

        await Run<IJobArchiveRetryTask>();

        Assert.Equal("submitted earlier", File.ReadAllText(Assert.Single(Archived("Completed"))));
        // Once the file is archived, the job is no longer pending.
        Assert.False(jobs.CheckPending(job));
    }

    [Fact]
    public async Task RetrievalDownloadsAPendingDocumentIntoTheQueueTreeUnderThePattern()
    {
        // Adds a retrieval mapping for the same queue. With the service's sample document, the two
        // tokens joined by '--' produce the Acme_INV-7 name asserted below.
        container.Resolve<IRepository<MonitorSettings>>().Modify(settings =>
        {
            settings.RetrievalFolders.Add(new RetrievalFolder(QueueId, "Accounts Payable", "Accounts_Payable")
            {
                FileNamePattern = "1b0527af-4531-4971-aad5-23f8da04eca3--dc3c611f-9bfe-4e17-ace1-703dd8361f59",
            });
            return settings;
        });
        // The update runs first so that the retrieval side has its queue folder tree.
        await Run<IUserQueueUpdateTask>();

        await Run<IRetrievalTask>();

        // The file lands under the retrieval root, in the queue's folder name and the document's
        // Finance/Invoices folder path.
        var downloaded = Path.Combine(retrievalRoot, "Accounts_Payable", "Finance", "Invoices", "Acme_INV-7.pdf");
        Assert.Equal(File.ReadAllBytes(Path.Combine(workflow.DataFolder, "files", "invoice.pdf")), File.ReadAllBytes(downloaded));
    }

    [Fact]
    public void ProcessingHostStartsAndStopsOnceEach()
    {
        // Start and Stop return true only when the state changes, so a second Start while running
        // and a second Stop while stopped both return false.
        var host = container.Resolve<ProcessingHost>();

        Assert.True(host.Start());
        Assert.False(host.Start());
        Assert.True(host.Stop());
        Assert.False(host.Stop());
    }

    [Fact]
    public async Task SystemLogRecordsTheTasksStoppingOnceTheSettingsAreReset()
    {
        var host = container.Resolve<ProcessingHost>();
        host.Start();
        // The host runs its tasks on their own schedule. Deleting the settings after three seconds
        // is what makes the tasks stop, and the log must record it.
        await Task.Delay(TimeSpan.FromSeconds(3));
        container.Resolve<IRepository<MonitorSettings>>().Delete();
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        host.Stop();
        // The log path is read before the container is disposed, because a disposed Autofac
        // container cannot resolve services.
        var logPath = container.Resolve<ILocalEnvironment>().LogPath;
        container.Dispose();

        // Exactly one process log file may exist for this run, since Reset cleared the data
        // folder.
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(logPath, "process-*.txt")));
        Assert.Contains("Starting Retrieval Task", log);
        Assert.Contains("Stopping Retrieval Task", log);
    }
}
