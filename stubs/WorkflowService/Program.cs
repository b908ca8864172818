// Stand-in for the remote workflow/intake web service that DefaultWorkflowClient calls; the real one
// cannot be had here. It serves only the calls that client makes, working on the accounts, queues and
// retrieval documents of one JSON data file (--Data, default sample-data.json beside the program),
// kept in memory for the run. Received intake files are written under the data file's
// receivedFolder.
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

const string DocumentTypeHeader = "X-NEXTSTEP-DocumentType";

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dataPath = Path.GetFullPath(app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
var dataFolder = Path.GetDirectoryName(dataPath)!;
var state = JsonSerializer.Deserialize<ServiceData>(File.ReadAllText(dataPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var receivedFolder = Path.Combine(dataFolder, state.ReceivedFolder ?? "received");
var gate = new object();

// Every call but sign-in names its account by the customer number, API key and Base64 account id
// headers that the client sets from the stored user.
Account? Caller(HttpRequest request)
{
    string accountId;
    try
    {
        accountId = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["X-Auth-AccountId"].ToString()));
    }
    catch (FormatException)
    {
        return null;
    }

    return state.Accounts.FirstOrDefault(a =>
        a.CustomerNumber.ToString() == request.Headers["X-Auth-User"].ToString()
        && a.ApiKey == request.Headers["X-Auth-ApiKey"].ToString()
        && string.Equals(a.AccountId, accountId, StringComparison.OrdinalIgnoreCase));
}

QueueData? FindQueue(Account account, string? queueId) =>
    account.Queues.FirstOrDefault(q => string.Equals(q.Id, queueId, StringComparison.OrdinalIgnoreCase));

app.MapGet("api/authentication/me", (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    var accountId = authorization.StartsWith("Bearer ") ? AccountIdFromToken(authorization["Bearer ".Length..]) : null;
    var account = state.Accounts.FirstOrDefault(a => accountId != null && string.Equals(a.AccountId, accountId, StringComparison.OrdinalIgnoreCase));
    return account is null
        ? Results.Unauthorized()
        : Results.Ok(new { account.CustomerNumber, account.AccountNumber, account.DisplayName, UserApiKey = account.ApiKey });
});

app.MapGet("api/folder-monitor/file-types", (HttpRequest request) =>
    Caller(request) is null ? Results.Unauthorized() : Results.Ok(state.FileTypes));

app.MapGet("api/folder-monitor/queues", (HttpRequest request) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    lock (gate)
        return Results.Ok(account.Queues.Select(q => new { q.Id, q.Name, q.Fields, q.FolderMonitorRetentionSetting }).ToList());
});

app.MapGet("api/folder-monitor/queues/{queueId}/folders", (HttpRequest request, string queueId) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    return FindQueue(account, queueId) is { } queue ? Results.Ok(queue.Folders) : Results.NotFound();
});

app.MapPost("api/intake/folder-monitor", async (HttpRequest request) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    var metadataText = form["metadata"].ToString();
    if (file is null || string.IsNullOrWhiteSpace(metadataText))
        return Results.BadRequest();

    var metadata = JsonSerializer.Deserialize<IntakeMetadata>(metadataText, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    if (FindQueue(account, metadata.QueueId) is null)
        return Results.NotFound();

    var folder = Path.Combine(receivedFolder, Path.GetFileName(metadata.SourceId ?? Guid.NewGuid().ToString("N")));
    Directory.CreateDirectory(folder);
    await using (var output = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName))))
        await file.CopyToAsync(output);
    await File.WriteAllTextAsync(Path.Combine(folder, "metadata.json"), metadataText);

    return Results.Ok(new { DocumentId = Guid.NewGuid().ToString("N"), metadata.QueueId, metadata.ProcessId });
});

app.MapGet("api/retrieval", (HttpRequest request, string? queueId, int? take, string? sort) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    if (FindQueue(account, queueId) is not { } queue)
        return Results.NotFound();

    lock (gate)
    {
        var pending = queue.Documents.Where(d => d.Files.Any(f => f.IsPending));
        pending = string.Equals(sort, "DESC", StringComparison.OrdinalIgnoreCase)
            ? pending.OrderByDescending(d => d.Id, StringComparer.Ordinal)
            : pending.OrderBy(d => d.Id, StringComparer.Ordinal);
        var documents = pending.ToList();

        return Results.Ok(new
        {
            TotalCount = documents.Count,
            QueueId = queue.Id,
            Documents = documents.Take(take ?? documents.Count).Select(d => new
            {
                d.Id,
                QueueId = queue.Id,
                d.FolderId,
                Status = "Pending",
                Files = d.Files.Select(f => new { f.Id, f.Format, f.Name, f.FileName, f.Version, f.Status }),
            }).ToList(),
            Referrals = Array.Empty<object>(),
        });
    }
});

app.MapGet("api/retrieval/{jobId}", (HttpRequest request, HttpResponse response, string jobId, string? fileName) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    lock (gate)
    {
        var document = account.Queues.SelectMany(q => q.Documents).FirstOrDefault(d => d.Id == jobId);
        var file = document?.Files.FirstOrDefault(f => f.FileName == fileName);
        if (document is null || file is null)
            return Results.NoContent();

        var content = File.ReadAllBytes(Path.Combine(dataFolder, file.Path));
        file.Status = "Complete";

        if (!new FileExtensionContentTypeProvider().TryGetContentType(file.FileName, out var contentType))
            contentType = "application/octet-stream";
        response.Headers[DocumentTypeHeader] = Convert.ToBase64String(Encoding.UTF8.GetBytes(document.DocumentTypeName ?? string.Empty));
        return Results.File(content, contentType);
    }
});

app.MapGet("api/folder-monitor/fields", (HttpRequest request, string? documentid, string? partitionKey) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    var document = account.Queues.SelectMany(q => q.Documents).FirstOrDefault(d => d.Id == $"{partitionKey}:{documentid}");
    return document is null ? Results.NotFound() : Results.Ok(document.Fields);
});

app.MapPut("api/folder-monitor/{queueId}/folderMonitorRetentionSetting", (HttpRequest request, string queueId, RetentionSetting setting) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();

    if (FindQueue(account, queueId) is not { } queue)
        return Results.NotFound();

    lock (gate)
        queue.FolderMonitorRetentionSetting = setting;
    return Results.Ok(setting);
});

app.Run();

// The account id is read from the token's payload claim whose type ends in "/account-id"; the token
// is not verified.
static string? AccountIdFromToken(string token)
{
    var parts = token.Split('.');
    if (parts.Length < 2)
        return null;

    try
    {
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
        return claims.RootElement.EnumerateObject()
            .FirstOrDefault(c => c.Name.EndsWith("/account-id") && c.Value.ValueKind == JsonValueKind.String)
            .Value.ToString() is { Length: > 0 } accountId ? accountId : null;
    }
    catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
    {
        return null;
    }
}

class ServiceData
{
    public string? ReceivedFolder { get; set; }
    public List<FileTypeData> FileTypes { get; set; } = [];
    public List<Account> Accounts { get; set; } = [];
}

record FileTypeData(string Name, string Extension, string[] AlternateExtensions);

class Account
{
    public string AccountId { get; set; } = string.Empty;
    public int CustomerNumber { get; set; }
    public int AccountNumber { get; set; }
    public string? DisplayName { get; set; }
    public string ApiKey { get; set; } = string.Empty;
    public List<QueueData> Queues { get; set; } = [];
}

class QueueData
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<FieldData> Fields { get; set; } = [];
    public List<FolderData> Folders { get; set; } = [];
    public RetentionSetting? FolderMonitorRetentionSetting { get; set; }
    public List<DocumentData> Documents { get; set; } = [];
}

record FieldData(Guid Id, string Name);

record FolderData(Guid Id, Guid ParentId, string Name);

class RetentionSetting
{
    public bool IsArchive { get; set; }
    public bool IsDelete { get; set; }
}

class DocumentData
{
    public string Id { get; set; } = string.Empty;
    public Guid FolderId { get; set; }
    public string? DocumentTypeName { get; set; }
    public Dictionary<Guid, string> Fields { get; set; } = [];
    public List<FileData> Files { get; set; } = [];
}

class FileData
{
    public Guid Id { get; set; }
    public string? Format { get; set; }
    public string? Name { get; set; }
    public string FileName { get; set; } = string.Empty;
    public int Version { get; set; }
    public string Status { get; set; } = "Pending";
    public string Path { get; set; } = string.Empty;
    public bool IsPending => string.Equals(Status, "Pending", StringComparison.OrdinalIgnoreCase);
}

record IntakeMetadata(string? SourceId, string? QueueId, string? FolderId, string? ProcessId);
