using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Filters;
using FolderMonitor.Intake.Models;
using FolderMonitor.Intake.Signatures;
using FolderMonitor.Tasks.Configuration;
using FolderMonitor.Tasks.Intake;
using FolderMonitor.Workflow.Models;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace FolderMonitor.Tests;

/// <summary>The rules the intake task rests on: scanning, filters, archiving, retries.</summary>
public sealed class IntakeRuleTests : ProcessingTestBase
{
    private IntakeFolder Folder => new(QueueId, "Accounts Payable", "Accounts_Payable");

    /// <summary>
    /// Single throws unless the monitor reports exactly this relative path, so a dropped file must
    /// pass the monitor's extension and folder rules.
    /// </summary>
    private IntakeFile Drop(string relativePath, int length)
    {
        var path = Path.Combine(QueuePath, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
        return container.Resolve<IFolderFileMonitor>().EnumerateFiles(Folder).Single(f => f.FilePath == relativePath);
    }

    [Fact]
    public async Task MonitorFindsExtensionAliasesInQueueSubfoldersOnly()
    {
        await Run<IUserQueueUpdateTask>();
        container.Resolve<IRepository<MonitorSettings>>().Modify(settings => { settings.FileExtensions = ["tif", "JPG"]; return settings; });
        // Expected outcome: the listed extensions are tif and JPG, which also match their
        // tiff/jpeg aliases and differ in case. Finance/d.pdf is missed because pdf is not listed,
        // and Retired and [Archive] are skipped.
        foreach (var name in new[] { "a.tiff", "Finance/b.jpeg", "Finance/Invoices/c.TIF", "Finance/d.pdf", "Retired/e.tif", "[Archive]/f.tif" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(QueuePath, name))!);
            File.WriteAllText(Path.Combine(QueuePath, name), name);
        }

        var found = container.Resolve<IFolderFileMonitor>().EnumerateFiles(Folder).ToList();

        // In ordinal order, uppercase comes before lowercase: F (0x46) < a (0x61) puts Finance
        // first, and I (0x49) < b (0x62) puts Invoices/c.TIF before b.jpeg.
        Assert.Equal(["Finance/Invoices/c.TIF", "Finance/b.jpeg", "a.tiff"], found.Select(f => f.FilePath).Order(StringComparer.Ordinal));
        // FolderId is a string holding the expected folder's id.
        Assert.Equal(Guid.Parse("ea4b2b9b-1cc6-4123-adff-b7a6a313a498"), Guid.Parse(found.Single(f => f.FileName == "c.TIF").FolderId));
    }

    [Fact]
    public async Task FiltersRejectAnIndexedAnOversizeAndAnOldEmptyFileInThatOrder()
    {
        await Run<IUserQueueUpdateTask>();
        var filters = container.Resolve<IEnumerable<IFileFilter>>().ToList();
        // FirstRejection returns the first result that is not Pending, in the container's filter
        // order, or null when every filter passes.
        FileFilterResult FirstRejection(IntakeFile file) =>
            filters.Select(f => f.Evaluate(file)).FirstOrDefault(r => r.Disposition != IntakeDisposition.Pending);

        var indexed = Drop("indexed.pdf", 10);
        container.Resolve<IJobManager>().AddPending(new IntakeFileJob(indexed, "job-1"));
        var pending = FirstRejection(indexed);
        // A file with a pending job is held for archiving, with IsArchive false.
        Assert.Equal((IntakeDisposition.ArchivePending, false), (pending.Disposition, pending.IsArchive));

        // 1024 × 1024 + 1 is 1048577 bytes. The file is rejected as an Error and marked for
        // archiving.
        var oversize = FirstRejection(Drop("big.pdf", 1024 * 1024 + 1));
        Assert.Equal((IntakeDisposition.Error, true), (oversize.Disposition, oversize.IsArchive));
        container.Resolve<IRepository<MonitorSettings>>().Modify(settings => { settings.IntakeMaxFileSize = 0; return settings; });
        // With IntakeMaxFileSize set to 0, a file of exactly 1048576 bytes passes every filter.
        // Drop overwrites big.pdf.
        Assert.Null(FirstRejection(Drop("big.pdf", 1024 * 1024)));

        var empty = Drop("empty.pdf", 0);
        Assert.Null(FirstRejection(empty));
        File.SetLastWriteTimeUtc(empty.AbsoluteFilePath, DateTime.UtcNow.AddSeconds(-31));
        // A freshly written empty file passes. Backdated by 31 seconds, the same file is rejected
        // for being zero bytes.
        Assert.Equal("File is zero bytes and cannot be processed.", FirstRejection(empty).Reason);
    }

    [Fact]
    public async Task TwoIntakeFoldersOfOneQueueLeaveNoQueueLogOpen()
    {
        // A second intake folder for the same queue is added before the queue refresh.
        container.Resolve<IRepository<MonitorSettings>>().Modify(settings => { settings.IntakeFolders.Add(new IntakeFolder(QueueId, "Accounts Payable", "Payables_Copy")); return settings; });
        await Run<IUserQueueUpdateTask>();
        Drop("big.pdf", 2 * 1024 * 1024);

        await Run<IProcessIntakeTask>();

        // Exactly one failed archive entry may end in -big.pdf.
        Assert.Single(Archived("Failed"), f => f.EndsWith("-big.pdf"));
        // On Linux, each entry in /proc/self/fd is a link to a file the process holds open, and
        // none may point under the intake root.
        var open = Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget).Where(target => target?.StartsWith(intakeRoot) == true);
        Assert.Empty(open);
    }

    [Fact]
    public async Task ArchiverMovesSourceAndLogByDisposition()
    {
        Directory.CreateDirectory(QueuePath);
        var archiver = container.Resolve<IJobArchiver>();
        IntakeFileJob Job(string name, IntakeDisposition disposition, bool archiveSource = false)
        {
            File.WriteAllText(Path.Combine(QueuePath, name), name);
            // ArchiveSourceFileOnError chooses whether an Error also moves the source file.
            var job = new IntakeFileJob(name, QueueId, QueuePath, null, null, "job-" + name) { Disposition = disposition, ArchiveSourceFileOnError = archiveSource };
            File.WriteAllText(job.AbsoluteLogFilePath, "log");
            return job;
        }

        Assert.True(await archiver.Process(Job("done.pdf", IntakeDisposition.Completed)));
        Assert.True(await archiver.Process(Job("kept.pdf", IntakeDisposition.Error)));
        Assert.True(await archiver.Process(Job("failed.pdf", IntakeDisposition.Error, archiveSource: true)));
        Assert.True(await archiver.Process(Job("later.pdf", IntakeDisposition.Deferred)));
        // An Ignored job makes Process throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => archiver.Process(Job("ignored.pdf", IntakeDisposition.Ignored)));

        Assert.Equal(["done.pdf"], Archived("Completed").Select(File.ReadAllText).Where(t => t != "log"));
        Assert.Equal(["failed.pdf"], Archived("Failed").Select(File.ReadAllText).Where(t => t != "log"));
        // The two logs of the Error jobs, kept and failed, both go to Failed, even though
        // kept.pdf's source stays in place.
        Assert.Equal(2, Archived("Failed").Count(f => File.ReadAllText(f) == "log"));
        Assert.True(File.Exists(Path.Combine(QueuePath, "kept.pdf")));
        Assert.True(File.Exists(Path.Combine(QueuePath, "later.pdf")));

        var clash = Job("clash.pdf", IntakeDisposition.Completed);
        File.WriteAllText(clash.AbsoluteArchiveFilePath, "already there");
        Assert.False(await archiver.Process(clash));
        // When the archive target already exists, Process returns false and the job becomes
        // ArchivePending.
        Assert.Equal(IntakeDisposition.ArchivePending, clash.Disposition);
    }

    [Fact]
    public async Task RefusedSubmissionIsRetriedThreeTimesThenArchivedAsFailed()
    {
        await Run<IUserQueueUpdateTask>();
        var queues = container.Resolve<IRepository<UserQueues>>();
        queues.Modify(stored => { stored.Queues.Add(new Queue(new QueueDescriptor { Id = "UNKNOWN", Name = "Closed" })); return stored; });
        // The list is replaced, so the Closed folder is the only intake folder.
        container.Resolve<IRepository<MonitorSettings>>().Modify(settings => { settings.IntakeFolders = [new IntakeFolder("UNKNOWN", "Closed", "Closed")]; return settings; });
        var closed = Path.Combine(intakeRoot, "Closed");
        Directory.CreateDirectory(closed);
        File.WriteAllText(Path.Combine(closed, "refused.pdf"), "refused");

        for (var attempt = 1; attempt <= 3; attempt++)
        {
            await Run<IProcessIntakeTask>();
            // Each of the first three runs leaves the file in place.
            Assert.True(File.Exists(Path.Combine(closed, "refused.pdf")));
        }

        await Run<IProcessIntakeTask>();
        // The fourth run archives the file under [Archive]/Failed, in a folder named for the local
        // date.
        var failed = Path.Combine(closed, "[Archive]", "Failed", DateTime.Now.ToString("yyyy-MM-dd"));
        Assert.Contains(Directory.GetFiles(failed), f => File.ReadAllText(f) == "refused");
        Assert.False(Directory.Exists(workflow.ReceivedFolder));
    }

    [Fact]
    public async Task FileDeferredForAnHourIsArchivedAsTimedOut()
    {
        await Run<IUserQueueUpdateTask>();
        var file = Drop("stuck.pdf", 10);
        var key = container.Resolve<IFileSignatureProvider>().Compute(file.AbsoluteFilePath, file.QueueId, file.FolderId);
        // Size is set because a size-limited MemoryCache refuses entries without one. The deferral
        // started 61 minutes ago.
        container.Resolve<IMemoryCache>().Set(key, new FailedFileData
        {
            RetryKey = key, QueueId = QueueId, LastFailureReason = "service unavailable", LastJobId = "job-stuck",
            DeferralStartTime = DateTime.UtcNow.AddMinutes(-61),
        }, new MemoryCacheEntryOptions { Size = 1 });

        await Run<IProcessIntakeTask>();

        Assert.Contains(Archived("Failed"), f => Path.GetFileName(f) == "job-stuck");
        Assert.False(Directory.Exists(workflow.ReceivedFolder));
    }
}
