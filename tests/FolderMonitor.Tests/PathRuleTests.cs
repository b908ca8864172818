/*
 * Exercises the administration service's path rules through HTTP calls, and its log accessors by
 * direct calls, asserting the exact refusal text for each rule. The client, server, intakeRoot,
 * retrievalRoot and the PutMonitoring, Message and Json helpers come from the base class. Inside
 * each test, later refusals depend on earlier steps having stored monitoring roots, refreshed
 * queues or mapped a queue, so the order of the steps matters.
 */
using System.Net;
using System.Net.Http.Json;
using FolderMonitor.Logging;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FolderMonitor.Tests;

/// <summary>The path checks of the administration service and its log accessors.</summary>
public class PathRuleTests : AdministrationTestBase
{
    /// <summary>
    /// A second queue id, so that a folder claimed by one queue can be shown refused for another.
    /// The refusal messages below name this queue 'Referrals'.
    /// </summary>
    private const string ReferralsQueueId = "5E6F7A8B9C0D41E2A3B4C5D6E7F8A9B0";

    /// <summary>
    /// Sends the paths as the JSON property overrideRetrievalPath. Because the parameter is params,
    /// a test can send one path or several, and sending several is how it reaches the more-than-one
    /// rule.
    /// </summary>
    private Task<HttpResponseMessage> PostOverride(string queueId, params string[] paths) =>
        client.PostAsJsonAsync($"api/settings/monitoring/folders/retrieval/{queueId}", new { overrideRetrievalPath = paths });

    [Fact]
    public async Task MonitoringPathsMustBeExistingSeparateDirectoriesClearOfOverrides()
    {
        // Neither path exists. The one whose last segment has a dotted suffix is expected to fail
        // the directory rule instead of the existence rule.
        Assert.Equal("Specified path must be a directory", await Message(await PutMonitoring(intakeRoot + "/inbox.d")));
        Assert.Equal("Specified directory doesn't exist", await Message(await PutMonitoring(intakeRoot + "/missing")));
        // A subfolder of the intake root given as the second root is refused with the 'same path'
        // message, so nesting counts as sharing a path, not only exact equality.
        var inside = Directory.CreateDirectory(Path.Combine(intakeRoot, "out")).FullName;
        Assert.Equal("Cannot have same path for Intake and Outbound", await Message(await PutMonitoring(intakeRoot, inside)));

        // Queues are refreshed before a queue is mapped. The mapping also needs the retrieval root
        // that the next line stores, as the next test's first refusal shows.
        await SignInAndRefreshQueues();
        await Json(await PutMonitoring(intakeRoot, retrievalRoot));
        await Json(await client.PutAsync($"api/settings/monitoring/folders/retrieval/{QueueId}", null));
        var overridePath = TestEnvironment.NewFolder("override");
        // This override belongs to the queue mapped just above, and it is the folder that the
        // final monitoring update collides with.
        await Json(await PostOverride(QueueId, overridePath));

        // The folder exists and is a directory, yet it is refused as a monitoring root because a
        // retrieval override already uses it.
        Assert.Equal("Specified path is already configured for Retrieval Download", await Message(await PutMonitoring(overridePath)));
    }

    [Fact]
    public async Task RetrievalMappingNeedsARootAKnownQueueAndOneSafeUnclaimedOverride()
    {
        await SignInAndRefreshQueues();
        // Mapping a queue before any retrieval root is stored is refused with this message.
        var refused = await client.PutAsync($"api/settings/monitoring/folders/retrieval/{QueueId}", null);
        Assert.Equal("Retrieval path is empty. Cannot add queue for retrieval", await Message(refused));

        await Json(await PutMonitoring(intakeRoot, retrievalRoot));
        // An id that is absent from the refreshed queues answers 404 instead of a message body.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsync("api/settings/monitoring/folders/retrieval/UNKNOWN", null)).StatusCode);
        await Json(await client.PutAsync($"api/settings/monitoring/folders/retrieval/{QueueId}", null));
        // Both queues are mapped so that an override claimed by one can be checked against the
        // other.
        await Json(await client.PutAsync($"api/settings/monitoring/folders/retrieval/{ReferralsQueueId}", null));

        var first = TestEnvironment.NewFolder("override");
        var second = TestEnvironment.NewFolder("override");
        Assert.Equal("Specified path 'relative' is not an absolute path.", await Message(await PostOverride(QueueId, "relative")));
        // The x folder does not exist either, yet the traversal message is returned, so the '..'
        // check runs before the existence check.
        Assert.Equal("Path traversal or invalid directory detected.", await Message(await PostOverride(QueueId, first + "/../x")));
        Assert.Equal($"Specified path '{first}/missing' does not exist", await Message(await PostOverride(QueueId, first + "/missing")));
        // Even two valid folders are refused, because a queue takes only one override per request.
        Assert.Equal("Cannot add more than one override path", await Message(await PostOverride(QueueId, first, second)));

        await Json(await PostOverride(ReferralsQueueId, first));
        // The same folder is refused for the other queue, and the message names the owning queue
        // by its display name.
        Assert.Equal($"Path '{first}' is already configured for 'Referrals' Shared Queue", await Message(await PostOverride(QueueId, first)));
        // Referrals is given a folder nested inside the second folder. The next assertion shows
        // that a parent of a claimed folder is refused too, and the message names the parent path.
        await Json(await PostOverride(ReferralsQueueId, Directory.CreateDirectory(Path.Combine(second, "nested")).FullName));
        Assert.Equal($"Path '{second}' is already configured for 'Referrals' Shared Queue", await Message(await PostOverride(QueueId, second)));
    }

    [Fact]
    public async Task LogAccessorsRefuseNamesOutsideTheirFolders()
    {
        await SignInAndRefreshQueues();
        await Json(await PutMonitoring(intakeRoot));
        await Json(await client.PutAsync($"api/settings/monitoring/folders/{QueueId}", null));
        // The accessors are resolved from the server's own container and called directly, without
        // going through HTTP.
        var systemLogs = server.Services.GetRequiredService<ISystemLogFileAccessor>();
        var queueLogs = server.Services.GetRequiredService<IQueueLogFileAccessor>();

        // A relative escape and an absolute path are both refused with ArgumentException, so a log
        // name must stay inside the system log folder.
        await Assert.ThrowsAsync<ArgumentException>(() => systemLogs.ReadLogText("../config/user.json"));
        await Assert.ThrowsAsync<ArgumentException>(() => systemLogs.ReadLogText("/etc/hostname"));
        // A name that climbs out of the queue's log folder is refused in the same way.
        await Assert.ThrowsAsync<ArgumentException>(() => queueLogs.ReadLogText("../../x.txt", QueueId));
        // A plain file name is still refused when the queue id is not one the program knows.
        await Assert.ThrowsAsync<ArgumentException>(() => queueLogs.ReadLogText("log.txt", "UNKNOWN"));
    }
}
