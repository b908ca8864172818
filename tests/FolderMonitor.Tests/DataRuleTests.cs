/*
 * The tests check the settings repositories as the ProcessingTestBase container provides them,
 * plus the intake and retrieval job indexes. For the repositories, they cover: the API key round
 * trip, defaults when a file is missing, cached readers following another instance's writes,
 * Modify's null and lock-file behavior, and writing after the folder is gone. For the job indexes,
 * they cover concurrent adds, case-insensitive keys, and batch size.
 */
using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Models;
using FolderMonitor.Platform;
using FolderMonitor.Retrieval;
using FolderMonitor.Retrieval.Models;
using Xunit;

namespace FolderMonitor.Tests;

/// <summary>The settings repositories as the container wires them, and the job indexes.</summary>
public sealed class DataRuleTests : ProcessingTestBase
{
    [Fact]
    public void ProtectedApiKeyReadsBackPlainWhileAMissingFileGivesTheDefaultUntouched()
    {
        var users = container.Resolve<IRepository<UserSettings>>();
        // A second, separately resolved repository must give back the sample key in plain form.
        Assert.Equal(TestEnvironment.SampleApiKey, container.Resolve<IRepository<UserSettings>>().Read().ApiKey);

        users.Delete();
        var fallback = new UserSettings { ApiKey = "not protected" };
        // After Delete, Read returns the very default object passed in, and leaves its ApiKey
        // unchanged.
        Assert.Same(fallback, users.Read(fallback));
        Assert.Equal("not protected", fallback.ApiKey);
    }

    [Fact]
    public void CachedSettingsFollowWritesAndDeletesMadeThroughAnotherRepository()
    {
        // Two separately resolved instances, so the reader cannot see the writer's object.
        var reader = container.Resolve<IRepository<MonitorSettings>>();
        var writer = container.Resolve<IRepository<MonitorSettings>>();
        Assert.True(reader.Read().Enabled);

        // The pause puts the write clearly after the reader's first read in time.
        Thread.Sleep(20);
        writer.Modify(settings => { settings.Enabled = false; return settings; });
        Assert.False(reader.Read().Enabled);

        writer.Delete();
        // Once the file is deleted, a Read with no default gives null.
        Assert.Null(reader.Read());
    }

    [Fact]
    public async Task ModifySkipsTheWriteOnNullAndWaitsForALockHeldElsewhere()
    {
        var repository = new JsonFileRepository<MonitorSettings>(container.Resolve<ILocalEnvironment>(), "monitor.json");
        var before = File.ReadAllText(repository.FilePath);
        // When the delegate returns null, Modify returns null and the file text stays byte for
        // byte the same.
        Assert.Null(repository.Modify(_ => null));
        Assert.Equal(before, File.ReadAllText(repository.FilePath));

        // FileShare.None keeps the .lock file held exclusively. Until it is disposed, Modify on
        // the worker thread must still be waiting after 200 ms.
        var held = new FileStream(repository.FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var update = Task.Run(() => repository.Modify(settings => { settings.IntakeMaxFileSize = 7; return settings; }));
        await Task.Delay(200);
        Assert.False(update.IsCompleted);
        held.Dispose();

        await update;
        // 7u shows IntakeMaxFileSize is an unsigned value.
        Assert.Equal(7u, repository.Read().IntakeMaxFileSize);
    }

    [Fact]
    public void RepositoryReadsTheDefaultAndWritesAfterItsFolderIsRemoved()
    {
        var users = container.Resolve<IRepository<UserSettings>>();
        // The whole configuration folder is removed. Read then gives null and Write must recreate
        // it.
        Directory.Delete(container.Resolve<ILocalEnvironment>().ConfigurationPath, true);

        Assert.Null(users.Read());
        users.Write(new UserSettings { ApiKey = "new-key" });
        Assert.Equal("new-key", users.Read().ApiKey);
    }

    [Fact]
    public void JobIndexesKeepEveryEntryAddedFromSeveralThreadsAtOnce()
    {
        Directory.CreateDirectory(QueuePath);
        var intake = container.Resolve<IJobManager>();
        var retrieval = new RetrievalJobManager();

        // Eight threads of their own add twenty entries each to both indexes.
        var threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
        {
            for (var i = t * 20; i < t * 20 + 20; i++)
            {
                intake.AddPending(new IntakeFileJob($"{i}.pdf", QueueId, QueuePath, null, null, $"job-{i}"));
                retrieval.AddPending(new RetrievalFileJob($"job-{i}", $"p1:{i}", QueueId, retrievalRoot, null, null, []));
            }
        })).ToList();
        threads.ForEach(thread => thread.Start());
        threads.ForEach(thread => thread.Join());

        Assert.Equal(160, intake.EnumeratePending(new IntakeFolder(QueueId, "Accounts Payable", "Accounts_Payable")).Count());
        // The batch limit of 200 is above 160, so every entry must come back.
        Assert.Equal(160, retrieval.GetPendingFiles(QueueId, retrievalRoot, 200).Count);
    }

    [Fact]
    public void IntakeJobIndexKeysByPathIgnoringCaseAndIsEmptyWhileMonitoringIsOff()
    {
        Directory.CreateDirectory(QueuePath);
        var jobs = container.Resolve<IJobManager>();
        var folder = new IntakeFolder(QueueId, "Accounts Payable", "Accounts_Payable");
        jobs.AddPending(new IntakeFileJob("a.pdf", QueueId, QueuePath, null, "Finance", "job-1"));
        // This path and folder differ only in case from job-1, so they form the same key and the
        // first entry, job-1, is kept.
        jobs.AddPending(new IntakeFileJob("A.PDF", QueueId, QueuePath, null, "finance", "job-2"));

        Assert.Equal("job-1", Assert.Single(jobs.EnumeratePending(folder)).JobId);
        // The lookup ignores case as well: a.PDF under FINANCE finds the entry.
        Assert.True(jobs.CheckPending(new IntakeFile("a.PDF", QueueId, QueuePath, null, "FINANCE")));

        container.Resolve<IRepository<MonitorSettings>>().Modify(settings => { settings.Enabled = false; return settings; });
        // With monitoring disabled, enumeration yields nothing.
        Assert.Empty(jobs.EnumeratePending(folder));

        jobs.RemovePending(new IntakeFileJob("a.pdf", QueueId, QueuePath, null, "Finance", "job-1"));
        // Removal matches the job by its key, and afterwards the file is no longer pending.
        Assert.False(jobs.CheckPending(new IntakeFile("a.pdf", QueueId, QueuePath, null, "Finance")));
    }

    [Fact]
    public void RetrievalJobIndexKeysByDocumentIgnoringCaseAndHandsOutABatch()
    {
        var jobs = new RetrievalJobManager();
        RetrievalFileJob Job(string documentId) => new("job-" + documentId, documentId, QueueId, retrievalRoot, null, null, []);
        jobs.AddPending(Job("p1:A"));
        // P1:a matches p1:A ignoring case, so p1:A stays and this add is dropped.
        jobs.AddPending(Job("P1:a"));
        jobs.AddPending(Job("p1:b"));
        jobs.AddPending(Job("p1:c"));

        // A batch of 2 gives the first two kept entries in the order they were added.
        Assert.Equal(["p1:A", "p1:b"], jobs.GetPendingFiles(QueueId, retrievalRoot, 2).Select(j => j.DocumentId));

        // P1:B removes p1:b despite the case difference, so the unlimited call returns p1:A and
        // p1:c.
        jobs.RemovePending(Job("P1:B"));
        Assert.Equal(["p1:A", "p1:c"], jobs.GetPendingFiles(QueueId, retrievalRoot).Select(j => j.DocumentId));
    }
}
