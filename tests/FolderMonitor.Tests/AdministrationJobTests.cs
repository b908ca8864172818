extern alias Administration;

using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Logging;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Startup = Administration::FolderMonitor.Administration.Startup;

namespace FolderMonitor.Tests;

/// <summary>
/// Hosts the administration service's real Startup, container and repositories, talking to the
/// workflow service stand-in.
/// </summary>
public abstract class AdministrationTestBase
{
    protected const string QueueId = TestEnvironment.PayablesQueueId;

    protected readonly WorkflowServiceHost workflow = WorkflowServiceHost.Start();
    protected readonly TestServer server;
    protected readonly HttpClient client;
    protected readonly string intakeRoot = TestEnvironment.NewFolder("intake");
    protected readonly string retrievalRoot = TestEnvironment.NewFolder("retrieval");

    protected AdministrationTestBase()
    {
        // Reset comes before the configuration is built and the server is created from it.
        TestEnvironment.Reset();
        var configuration = TestEnvironment.Configuration("Administration", workflow.Settings);
        // server.Services, used by several tests, is the service provider that
        // Startup.ConfigureServices returns.
        server = new TestServer(new WebHostBuilder().UseConfiguration(configuration).UseStartup<Startup>());
        client = server.CreateClient();
    }

    /// <summary>
    /// The success assertion carries the body as its message, so a failing call shows the server's
    /// own text. An empty body gives a default JsonElement instead of a parse error.
    /// </summary>
    protected static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// The response must be a 400, and the text of its message property is returned, as in
    /// {"message": "..."}.
    /// </summary>
    protected static async Task<string> Message(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString();
    }

    protected async Task SignInAndRefreshQueues()
    {
        // The sign-in and the queue refresh must both succeed. The refresh is a POST with no body.
        await Json(await client.PostAsJsonAsync("api/settings/user/authenticate", new { accessToken = TestEnvironment.SampleToken }));
        await Json(await client.PostAsync("api/workflow/queues", null));
    }

    /// <summary>
    /// Only pdf files are monitored. When retrievalRootPath is omitted, it is sent as null.
    /// </summary>
    protected Task<HttpResponseMessage> PutMonitoring(string rootPath, string retrievalRootPath = null) =>
        client.PutAsJsonAsync("api/settings/monitoring", new { enabled = true, rootPath, retrievalRootPath, fileExtensions = new[] { "pdf" }, intakeMaxFileSize = 5 });
}

/// <summary>The administration service's jobs.</summary>
public class AdministrationJobTests : AdministrationTestBase
{
    [Fact]
    public async Task SignInStoresTheUserWithTheApiKeyProtectedAndARefusedTokenGives401()
    {
        // The sign-in answer already carries the user's display name.
        var signedIn = await Json(await client.PostAsJsonAsync("api/settings/user/authenticate", new { accessToken = TestEnvironment.SampleToken }));
        Assert.Equal("Sample User", signedIn.GetProperty("displayName").GetString());

        var user = await Json(await client.GetAsync("api/settings/user"));
        Assert.Equal(10001, user.GetProperty("customerAccountNumber").GetInt32());
        // Single fails unless exactly one user.json exists anywhere under the data path.
        var stored = File.ReadAllText(Directory.GetFiles(TestEnvironment.DataPath, "user.json", SearchOption.AllDirectories).Single());
        Assert.Contains("ApiKey", stored);
        // The stored file must have an ApiKey entry without holding the plain sample key.
        Assert.DoesNotContain(TestEnvironment.SampleApiKey, stored);

        var refused = await client.PostAsJsonAsync("api/settings/user/authenticate", new { accessToken = "not-a-token" });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task MonitoringSettingsAreStoredAndARelativePathIsRefused()
    {
        await Json(await PutMonitoring(intakeRoot, retrievalRoot));
        var stored = await Json(await client.GetAsync("api/settings/monitoring"));
        Assert.Equal(intakeRoot, stored.GetProperty("rootPath").GetString());
        Assert.Equal(retrievalRoot, stored.GetProperty("retrievalRootPath").GetString());

        // The text of the refusal is compared exactly.
        Assert.Equal("Specified path is not an absolute path", await Message(await PutMonitoring("relative/folder")));
    }

    [Fact]
    public async Task IntakeMappingIsAddedListedAndRemoved()
    {
        await SignInAndRefreshQueues();
        await PutMonitoring(intakeRoot);

        // A PUT with no body adds the mapping. After the DELETE, the list must be an empty JSON
        // array.
        await Json(await client.PutAsync($"api/settings/monitoring/folders/{QueueId}", null));
        var mappings = await Json(await client.GetAsync("api/settings/monitoring/folders"));
        Assert.Contains(QueueId, mappings.GetRawText());

        await Json(await client.DeleteAsync($"api/settings/monitoring/folders/{QueueId}"));
        Assert.Equal(0, (await Json(await client.GetAsync("api/settings/monitoring/folders"))).GetArrayLength());
    }

    [Fact]
    public async Task RetrievalMappingIsAddedAndAnOverridePathInsideTheIntakeRootIsRefused()
    {
        await SignInAndRefreshQueues();
        await PutMonitoring(intakeRoot, retrievalRoot);

        // The doubled braces in the interpolated string send literal braces, so the query is
        // {Vendor}_{Invoice Number}. The GET returns that pattern without its braces.
        await Json(await client.PutAsync($"api/settings/monitoring/folders/retrieval/{QueueId}?fileNamePattern={{Vendor}}_{{Invoice Number}}", null));
        var mapping = await Json(await client.GetAsync($"api/settings/monitoring/folders/retrieval/{QueueId}"));
        Assert.Equal("Vendor_Invoice Number", mapping.GetProperty("fileNamePattern").GetString());
        // Round trip: the PUT sends {DocId}--Paid, the GET reads it back, and the POST sends the
        // read-back body. The stored pattern is then {DocId}--{Paid}, so the literal word Paid
        // also ends up braced.
        await Json(await client.PutAsync($"api/settings/monitoring/folders/retrieval/{QueueId}?fileNamePattern={{DocId}}--Paid", null));
        var readBack = await Json(await client.GetAsync($"api/settings/monitoring/folders/retrieval/{QueueId}"));
        await Json(await client.PostAsync($"api/settings/monitoring/folders/retrieval/{QueueId}", new StringContent(readBack.GetRawText(), Encoding.UTF8, "application/json")));
        Assert.Equal("{DocId}--{Paid}", server.Services.GetRequiredService<IRepository<MonitorSettings>>().Read().RetrievalFolders.Single().FileNamePattern);

        // The folder exists, and it lies inside the intake root configured by PutMonitoring.
        var inside = Directory.CreateDirectory(Path.Combine(intakeRoot, "out")).FullName;
        // Only the override path list is posted, and the error names the refused path.
        var refused = await client.PostAsJsonAsync($"api/settings/monitoring/folders/retrieval/{QueueId}", new { overrideRetrievalPath = new[] { inside } });
        Assert.Equal($"Path '{inside}' is already configured for document intake", await Message(refused));
    }

    [Fact]
    public async Task QueueRefreshStoresTheServicesQueuesAndTheRetentionUpdateReachesIt()
    {
        await Json(await client.PostAsJsonAsync("api/settings/user/authenticate", new { accessToken = TestEnvironment.SampleToken }));
        var refreshed = await Json(await client.PostAsync("api/workflow/queues", null));
        // Order() sorts the names, so the result does not depend on the order the service returns
        // them in.
        Assert.Equal(["Accounts Payable", "Referrals"], refreshed.EnumerateArray().Select(q => q.GetProperty("name").GetString()).Order());
        var folders = await Json(await client.GetAsync($"api/workflow/queues/{QueueId}/folders"));
        Assert.Contains("Invoices", folders.GetRawText());

        await Json(await client.PutAsJsonAsync($"api/workflow/queues/{QueueId}/folderMonitorRetentionSetting", new { isArchive = true, isDelete = false }));

        // The address is joined by plain concatenation, so it must end with a slash.
        using var request = new HttpRequestMessage(HttpMethod.Get, workflow.Address + "api/folder-monitor/queues");
        request.Headers.Add("X-Auth-User", "10001");
        request.Headers.Add("X-Auth-ApiKey", TestEnvironment.SampleApiKey);
        request.Headers.Add("X-Auth-AccountId", Convert.ToBase64String(Encoding.UTF8.GetBytes("5343374b-61b7-4cfe-8f12-01a26f5ee331")));
        var queues = await Json(await new HttpClient().SendAsync(request));
        var payables = queues.EnumerateArray().Single(q => q.GetProperty("id").GetString() == QueueId);
        Assert.True(payables.GetProperty("folderMonitorRetentionSetting").GetProperty("isArchive").GetBoolean());
    }

    [Fact]
    public async Task LogListShowsAQueueLogAndAMissingLogGives404()
    {
        await SignInAndRefreshQueues();
        await PutMonitoring(intakeRoot, retrievalRoot);
        await Json(await client.PutAsync($"api/settings/monitoring/folders/{QueueId}", null));
        await Json(await client.PutAsync($"api/settings/monitoring/folders/retrieval/{QueueId}", null));
        // Both roots get a log file with the same name, each under an Accounts_Payable/[Logs]
        // folder.
        var logFolder = Directory.CreateDirectory(Path.Combine(intakeRoot, "Accounts_Payable", "[Logs]")).FullName;
        File.WriteAllText(Path.Combine(logFolder, "log-20261213.txt"), "queue scanned");
        var retrievalLogFolder = Directory.CreateDirectory(Path.Combine(retrievalRoot, "Accounts_Payable", "[Logs]")).FullName;
        File.WriteAllText(Path.Combine(retrievalLogFolder, "log-20261213.txt"), "documents downloaded");
        var queueLogs = server.Services.GetRequiredService<IQueueLogFileAccessor>();
        // With isRetrievalLog true, the accessor must read the file under the retrieval root.
        Assert.Equal("documents downloaded", await queueLogs.ReadLogText("log-20261213.txt", QueueId, isRetrievalLog: true));

        var logs = await Json(await client.GetAsync("api/logs"));
        Assert.Contains(logs.EnumerateArray(), l => l.GetProperty("name").GetString() == "log-20261213.txt" && l.GetProperty("categoryId").GetString() == QueueId);
        // The Queue category route returns the intake root's log, not the retrieval one with the
        // same name.
        Assert.Equal("queue scanned", await client.GetStringAsync($"api/logs/Queue/{QueueId}/log-20261213.txt"));

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/logs/Queue/{QueueId}/log-20200101.txt")).StatusCode);
    }
}
