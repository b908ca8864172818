/*
 * Calls the workflow service over HTTP. Authenticate sends the caller's bearer token to an
 * identity endpoint and builds an AuthenticationResult from the JSON reply plus an account id read
 * from the token's claims. Every other request is built by CreateAuthenticatedRequest, which reads
 * the inherited Credential, so Credential must be set first; UpdateFolderMonitorRetentionSetting
 * sets it itself. Queries go to settings.Address, while intake submission posts multipart content
 * to settings.IntakeAddress. Most calls throw HttpRequestException on a non-success status through
 * EnsureSuccessStatusCode, while downloads accept some failure statuses and hand the live
 * responses to the caller.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using FolderMonitor.Extensions;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Services;
using FolderMonitor.Workflow.Models;
using Newtonsoft.Json;

namespace FolderMonitor.Workflow
{
    /// <summary>
    ///     The implementation of <see cref="IWorkflowClient" /> that calls the Nextstep APIs over HTTP.
    /// </summary>
    public class DefaultWorkflowClient : WorkflowClientBase
    {
        /// <summary>
        /// Header names carrying the user, API key, account id and client version on every
        /// authenticated request.
        /// </summary>
        private const string XAuthUserHeader = "X-Auth-User";
        private const string XAuthApiKeyHeader = "X-Auth-ApiKey";
        private const string XFolderMonitorVersion = "X-FolderMonitor-Version";
        private const string XAuthAccountId = "X-Auth-AccountId";

        private readonly WorkflowSettings settings;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Supplies the batch size and sort order for retrieval queries.
        /// </summary>
        private ProcessingSettings processingSettings;

        public DefaultWorkflowClient(WorkflowSettings settings, HttpClient httpClient, ProcessingSettings processingSettings)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this.processingSettings = processingSettings ?? throw new ArgumentNullException(nameof(processingSettings));
        }

        /// <summary>
        /// Formats a failure as status code and reason phrase, then the raw body on a new line; for
        /// a 401 the text starts with "Unauthorized: ". It fills AuthenticationResult.Error.
        /// </summary>
        private static async Task<string> GetErrorFromResponse(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            return $"{response.StatusCode}: {response.ReasonPhrase}\n{content}";
        }

        /// <summary>
        /// The path is resolved against baseUri by Uri rules, so the base address needs a trailing
        /// '/' to keep its last segment. The user name, API key and the domain passed through
        /// Base64Encode become headers, so a null Credential fails here on first access.
        /// </summary>
        private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, Uri baseUri, string relativeUri)
        {
            var uri = new Uri(baseUri, relativeUri);
            var request = new HttpRequestMessage(method, uri);

            request.Headers.Add(XAuthUserHeader, Credential.UserName);
            request.Headers.Add(XAuthApiKeyHeader, Credential.Password);
            request.Headers.Add(XAuthAccountId, Credential.Domain.Base64Encode());
            request.Headers.Add(XFolderMonitorVersion, "1.0.0");

            return request;
        }

        /// <summary>
        /// Matching is case-insensitive, so ".PDF" gives application/pdf. Any other extension
        /// throws ArgumentOutOfRangeException, and because SubmitToIntake calls this before
        /// sending, nothing is uploaded in that case.
        /// </summary>
        private static MediaTypeHeaderValue GetContentType(string fileExtension)
        {
            switch (fileExtension.ToLowerInvariant())
            {
                case ".pdf":
                    return new MediaTypeHeaderValue("application/pdf");

                case ".tif":
                case ".tiff":
                    return new MediaTypeHeaderValue("image/tiff");

                case ".jpg":
                case ".jpeg":
                    return new MediaTypeHeaderValue("image/jpeg");

                case ".png":
                    return new MediaTypeHeaderValue("image/png");

                default:
                    throw new ArgumentOutOfRangeException(nameof(fileExtension));
            }
        }

        /// <summary>
        /// Picks the claim type by whether the address contains "nsapi", reads the JWT without
        /// validating it, and returns the first claim of that type. First throws
        /// InvalidOperationException when the token has no such claim.
        /// </summary>
        private static string? GetAccountIdFromClaim(string accessToken, string requestAddress)
        {
            var claimType = requestAddress.Contains("nsapi")
            ? "https://nextstep.concord.net/account-id"
            : "https://referral.concord.net/account-id";
            var decodedToken = new JwtSecurityToken(accessToken);

            return decodedToken.Claims.First(x => x.Type == claimType)?.Value;
        }

        public override async Task<AuthenticationResult> Authenticate(LoginRequest loginRequest)
        {
            // Uses the bearer token rather than the header credential, so this call works before
            // Credential is set.
            var apiUriTypeRequest = new Uri(settings.Address, "api/authentication/me");

            using var request = new HttpRequestMessage(HttpMethod.Get, apiUriTypeRequest.AbsoluteUri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginRequest.AccessToken);
            using var response = await httpClient.SendAsync(request);
            // A non-success status becomes a failed result instead of an exception; errors raised
            // by SendAsync itself still propagate.
            if (!response.IsSuccessStatusCode)
            {
                return new AuthenticationResult
                {
                    Success = false,
                    Error = await GetErrorFromResponse(response)
                };
            }
            var content = await response.Content.ReadAsStringAsync();
            var loggedInResponse = JsonConvert.DeserializeObject<LoginResponse>(content);

            return new AuthenticationResult
            {
                Success = true,
                CustomerNumber = loggedInResponse.CustomerNumber,
                AccountNumber = loggedInResponse.AccountNumber,
                UserDisplayName = loggedInResponse.DisplayName,
                UserApiKey = loggedInResponse.UserApiKey,
                UserAccountId = GetAccountIdFromClaim(loginRequest.AccessToken, settings.Address.ToString())
            };
        }

        public override async Task<FileType[]> GetIntakeFileTypes()
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, "api/folder-monitor/file-types");

            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<IEnumerable<FileType>>(json).ToArray();
        }

        public override async Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string folderId = null)
        {
            // Intake goes to its own base address, separate from the one used for queries.
            var request = CreateAuthenticatedRequest(HttpMethod.Post, settings.IntakeAddress, "api/intake/folder-monitor");

            // An empty folderId is normalized to null before serialization, so "" and null produce
            // the same metadata.
            var metadata = new StringContent(
            JsonConvert.SerializeObject(
            new IntakeSourceMetadata
            {
                SourceId = jobId,
                QueueId = queueId,
                FolderId = string.IsNullOrEmpty(folderId) ? null : folderId
            }), Encoding.UTF8, "application/json");

            // The whole file is read into memory before the upload starts.
            var fileBytes = await File.ReadAllBytesAsync(filePath);

            using var file = new ByteArrayContent(fileBytes);
            file.Headers.ContentType = GetContentType(Path.GetExtension(filePath));

            // The multipart body has a "metadata" JSON part and a "file" part carrying the
            // original file name.
            request.Content = new MultipartFormDataContent
            {
                { metadata, "metadata" },
                { file, "file", Path.GetFileName(filePath) }
            };

            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // On success the server's reply body is not read; the descriptor holds empty strings
            // and nulls.
            return new DocumentDescriptor(string.Empty, string.Empty, null, null);
        }

        public override async Task<QueueDescriptor[]> GetQueues()
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, "api/folder-monitor/queues");

            using var response = await httpClient.SendAsync(request);

            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<IEnumerable<QueueDescriptor>>(json).ToArray();
        }

        public override async Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId)
        {
            // Asks for subfolders as well, through includeSubFolders=true.
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/folder-monitor/queues/{queueId}/folders?includeSubFolders=true");

            using var response = await httpClient.SendAsync(request);

            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<IEnumerable<QueueFolderDescriptor>>(json).ToArray();
        }

        public override async Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId)
        {
            // Requests only the first page (skip=0) of Pending items, sized by
            // RetrievalDocumentBatchCount and ordered by SortOrder, with an empty folder filter
            // and downloaded referrals excluded.
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/retrieval/{queueId}?folderId=&take={processingSettings.RetrievalDocumentBatchCount}&skip=0&retrievalStatus=Pending&sort={processingSettings.SortOrder}&skipDownloadedReferrals=true");
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // EnsureSuccessStatusCode lets 204 through, so an empty reply is turned into an empty
            // list here before any deserialization.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return new List<RetrievalDocumentDetails>();
            }
            var json = await response.Content.ReadAsStringAsync();
            var retrievalResponse = JsonConvert.DeserializeObject<RetrievalCountDetails>(json);

            // Documents are returned when any are present or when TotalCount is zero; otherwise
            // the referrals are returned. For example, TotalCount 5 with 0 Documents and 5
            // Referrals yields the referrals, and TotalCount 0 yields the Documents, which may be
            // empty.
            return retrievalResponse.TotalCount == 0 || retrievalResponse.Documents.Count > 0
            ? retrievalResponse.Documents.ToArray()
            : retrievalResponse.Referrals.ToArray();
        }

        /// <summary>
        /// Returns undisposed responses keyed by job id for a referral download and by file name
        /// otherwise; the caller owns them and must dispose them. Statuses 200, 204, 403 and 401
        /// are accepted and returned, so callers must check each status; any other status throws.
        /// </summary>
        public override async Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails, bool isReferralDownload = false)
        {
            var httpResponses = new Dictionary<string, HttpResponseMessage>();

            if (isReferralDownload)
            {
                // A referral is fetched as a single download per job id within its queue.
                var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/retrieval/{retrievalFileDetails.QueueId}/download/{retrievalFileDetails.JobId}");
                var response = await httpClient.SendAsync(request);

                if (response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.NoContent
                && response.StatusCode != System.Net.HttpStatusCode.Forbidden && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                {
                    response.Dispose();
                    throw new Exception($"Unable to download document {retrievalFileDetails.JobId} error {response.StatusCode}");
                }

                // The response is not disposed here because ownership passes to the caller through
                // the dictionary.
                httpResponses[retrievalFileDetails.JobId] = response;

                // Just a slight delay between each download to prevent overtaxing the server...
                await Task.Delay(500);
            }
            else
            {
                // Each duplicate file name is requested once, so the dictionary has one entry per
                // distinct name; names are URL-escaped for the query string.
                var files = retrievalFileDetails.RetrievalFileDetails.Select(x => x.FileName).Distinct();
                foreach (var file in files)
                {
                    var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/retrieval/{retrievalFileDetails.JobId}?fileName={Uri.EscapeDataString(file)}&name=&disposition=Retain&zip=false");
                    var response = await httpClient.SendAsync(request);

                    if (response.StatusCode != System.Net.HttpStatusCode.OK && response.StatusCode != System.Net.HttpStatusCode.NoContent
                    && response.StatusCode != System.Net.HttpStatusCode.Forbidden && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                    {
                        // The failing response and those gathered so far are not returned.
                        response.Dispose();
                        foreach (var gathered in httpResponses.Values)
                            gathered.Dispose();
                        throw new Exception($"Unable to download document {retrievalFileDetails.JobId} error {response.StatusCode}");
                    }

                    httpResponses[file] = response;

                    // Just a slight delay between each download to prevent overtaxing the server...
                    await Task.Delay(500);
                }
            }

            return httpResponses;
        }

        /// <summary>
        /// Returns field values keyed by Guid, deserialized from the fields endpoint.
        /// </summary>
        public override async Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey)
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/folder-monitor/fields?documentid={documentId}&partitionKey={partitionKey}");
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<Dictionary<Guid, string>>(content);
        }

        public override async Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, Configuration.Models.UserSettings userSettings)
        {
            // Overwrites the shared Credential with the given user settings before building the
            // request, so later calls on this instance also use these settings.
            Credential = userSettings.ToCredential();
            var content = new StringContent(JsonConvert.SerializeObject(folderMonitorRetentionSetting), Encoding.UTF8, "application/json");
            var request = CreateAuthenticatedRequest(HttpMethod.Put, settings.Address, $"api/folder-monitor/{queueId}/folderMonitorRetentionSetting");
            request.Content = content;
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<FolderMonitorRetentionSetting>(await response.Content.ReadAsStringAsync());
        }
    }
}
