/*
 * Talks to the workflow service over HTTP, using Newtonsoft JSON for request and response bodies.
 * Every call except Authenticate builds its request with CreateAuthenticatedRequest, which reads
 * Credential, so Credential must be set first. It can be set by a caller, by the authenticating
 * decorator, or by UpdateFolderMonitorRetentionSetting itself. Intake submission and the
 * pending-retrieval list go to IntakeAddress, and all other calls go to Address. Most methods
 * throw on any non-success status, but SubmitToIntake sorts failures into transient and permanent
 * ones, and DownloadRetrievalDocuments keeps some failure statuses for the caller to inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Text;
using FolderMonitor.Configuration;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Extensions;
using FolderMonitor.Logging;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Services;
using FolderMonitor.Workflow.Models;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json;

namespace FolderMonitor.Workflow
{
    public class DefaultWorkflowClient : WorkflowClientBase
    {
        private const string XAuthUserHeader = "X-Auth-User";
        private const string XAuthApiKeyHeader = "X-Auth-ApiKey";
        private const string XFolderMonitorVersion = "X-FolderMonitor-Version";
        private const string XAuthAccountId = "X-Auth-AccountId";
        /// <summary>
        /// Supplies two base URIs. Address is used for authentication, queue, folder, field,
        /// retention and download calls; IntakeAddress is used for intake submission and the
        /// retrieval listing.
        /// </summary>
        private readonly WorkflowSettings settings;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Gives the page size (take) and the sort order used by GetRetrievalDocuments.
        /// </summary>
        private ProcessingSettings processingSettings;
        /// <summary>
        /// Local store of the user's queues, read only to choose the download disposition from each
        /// queue's retention setting.
        /// </summary>
        private readonly IRepository<UserQueues> _queuesRepository;

        public DefaultWorkflowClient(WorkflowSettings settings, HttpClient httpClient, ProcessingSettings processingSettings, IRepository<UserQueues> queuesRepository)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this.processingSettings = processingSettings ?? throw new ArgumentNullException(nameof(processingSettings));
            _queuesRepository = queuesRepository ?? throw new ArgumentException(nameof(queuesRepository));
        }

        /// <summary>
        /// Builds error text as the status code, a colon, the reason phrase, a newline and then the
        /// response body. The body is read here, so the response must not be disposed before this
        /// is called.
        /// </summary>
        private static async Task<string> GetErrorFromResponse(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            return $"{response.StatusCode}: {response.ReasonPhrase}\n{content}";
        }

        /// <summary>
        /// Determines whether an HTTP response represents a transient intake failure that should be
        /// retried by the caller instead of being treated as a permanent error.
        /// </summary>
        private static bool IsTransientFailure(HttpResponseMessage response)
        {
            // Only the statuses listed below return true. SubmitToIntake turns a true result into
            // TransientIntakeException and every other failure status into HttpRequestException.
            switch (response.StatusCode)
            {
                case HttpStatusCode.RequestTimeout:        // 408
                case HttpStatusCode.TooManyRequests:       // 429
                case HttpStatusCode.BadGateway:            // 502 - upstream dependency unreachable
                case HttpStatusCode.ServiceUnavailable:    // 503
                case HttpStatusCode.GatewayTimeout:        // 504
                    return true;
                case HttpStatusCode.Forbidden:             // 403
                    // A 403 is only transient when the reason phrase is "Site Disabled".
                    return string.Equals(response.ReasonPhrase, "Site Disabled", StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Credential must be set before this runs, because its UserName, Password and Domain are
        /// read directly. The password is sent as the API key header, and the domain is passed
        /// through the Base64Encode extension before it becomes the account id header. The request
        /// is only built here, not sent.
        /// </summary>
        private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, Uri baseUri, string relativeUri)
        {
            var request = new HttpRequestMessage(method, new Uri(baseUri, relativeUri));
            request.Headers.Add(XAuthUserHeader, Credential.UserName);
            request.Headers.Add(XAuthApiKeyHeader, Credential.Password);
            request.Headers.Add(XAuthAccountId, Credential.Domain.Base64Encode());
            request.Headers.Add(XFolderMonitorVersion, "3.1.0");
            return request;
        }

        /// <summary>
        /// Maps an extension to a MIME type, ignoring case; for example ".JPG" is lowered to ".jpg"
        /// and yields image/jpeg. Any extension outside PDF, TIFF, JPEG and PNG, including the
        /// empty string returned for a file with no extension, throws ArgumentOutOfRangeException.
        /// </summary>
        private static MediaTypeHeaderValue GetContentType(string fileExtension)
        {
            switch (fileExtension.ToLowerInvariant())
            {
                case ".pdf":
                    return new MediaTypeHeaderValue("application/pdf");
                case ".tiff":
                case ".tif":
                    return new MediaTypeHeaderValue("image/tiff");
                case ".jpeg":
                case ".jpg":
                    return new MediaTypeHeaderValue("image/jpeg");
                case ".png":
                    return new MediaTypeHeaderValue("image/png");
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileExtension));
            }
        }

        /// <summary>
        /// Reads the token's claims by parsing it as a JWT and returns the account-id claim value.
        /// Which claim type is used depends on whether the workflow address contains "nsapi". First
        /// throws InvalidOperationException if no claim of that type exists, which makes
        /// Authenticate fail even after a successful login call.
        /// </summary>
        private static string GetAccountIdFromClaim(string accessToken, String requestAddress)
        {
            var tokenClaims = new JwtSecurityToken(accessToken);

            var claimType = requestAddress.Contains("nsapi") ? "https://nextstep.concord.net/account-id" : "https://referral.concord.net/account-id";
            return tokenClaims.Claims.First(x => x.Type == claimType)?.Value;
        }

        /// <summary>
        /// Picks the disposition sent with each download from the stored retention setting of the
        /// matching queue. Delete takes priority when both flags are set. An unknown queue, or a
        /// queue without a setting, gives Retain. SingleOrDefault throws if two stored queues share
        /// the id.
        /// </summary>
        private string GetDispositionTypeForDownload(string queueId)
        {
            var queueList = _queuesRepository.Read(new UserQueues()).Queues;
            var queue = queueList.SingleOrDefault(x => x.Id == queueId);

            if (queue?.FolderMonitorRetentionSetting != null)
            {
                if (queue.FolderMonitorRetentionSetting.IsDelete)
                    return "Delete";
                if (queue.FolderMonitorRetentionSetting.IsArchive)
                    return "Archive";
            }

            return "Retain";
        }

        /// <summary>
        /// Sends the access token as a Bearer header instead of the custom auth headers, so this
        /// call works before Credential exists. A non-success status is returned as a failed result
        /// carrying the error text rather than thrown. On success the login response fields are
        /// copied and the account id is taken from the token's claims. Credential is not set here.
        /// </summary>
        public override async Task<AuthenticationResult> Authenticate(LoginRequest loginRequest)
        {
            var requestUri = new Uri(settings.Address, "api/authentication/me");
            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri.AbsoluteUri))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loginRequest.AccessToken);

                using (var response = await httpClient.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return new AuthenticationResult
                        {
                            Success = false,
                            Error = await GetErrorFromResponse(response)
                        };
                    }

                    var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(await response.Content.ReadAsStringAsync());

                    return new AuthenticationResult
                    {
                        Success = true,
                        CustomerNumber = loginResponse.CustomerNumber,
                        AccountNumber = loginResponse.AccountNumber,
                        UserDisplayName = loginResponse.DisplayName,
                        UserApiKey = loginResponse.UserApiKey,
                        UserAccountId = GetAccountIdFromClaim(loginRequest.AccessToken, settings.Address.ToString())
                    };
                }
            }
        }

        /// <summary>
        /// Like GetQueues and GetFoldersForQueue, this throws HttpRequestException on any
        /// non-success status and otherwise returns the JSON array from the body as an array.
        /// </summary>
        public override async Task<FileType[]> GetIntakeFileTypes()
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, "api/folder-monitor/file-types");
            using (var response = await httpClient.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<IEnumerable<FileType>>(await response.Content.ReadAsStringAsync()).ToArray();
            }
        }

        public override async Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string? folderId=null)
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Post, settings.IntakeAddress, "api/intake/folder-monitor");

            var sourceMetadata = new IntakeSourceMetadata
            {
                SourceId = jobId,
                QueueId = queueId,
                FolderId = string.IsNullOrEmpty(folderId) ? null : folderId
            };
            var metadata = new StringContent(
                JsonConvert.SerializeObject(sourceMetadata),
                Encoding.UTF8, "application/json");
            // The whole file is read into memory before sending. A missing file throws here,
            // outside the try below, so it is not reported as transient.
            var fileContent = await File.ReadAllBytesAsync(filePath);
            using (var file = new ByteArrayContent(fileContent))
            {
                // For an unsupported extension GetContentType throws ArgumentOutOfRangeException,
                // which also happens before the request is sent.
                file.Headers.ContentType = GetContentType(Path.GetExtension(filePath));
                // The multipart body has two parts: the JSON metadata, named metadata, and the
                // file bytes, named file, with the original file name.
                request.Content = new MultipartFormDataContent
                {
                    {metadata, "metadata"}, 
                    {file, "file", Path.GetFileName(filePath)}
                };
                HttpResponseMessage? response;
                // Only the send is wrapped. Exceptions raised later, including the
                // HttpRequestException built below, pass through unchanged instead of being
                // rewrapped as transient.
                try
                {
                    response = await httpClient.SendAsync(request);
                }
                catch (HttpRequestException networkEx)
                {
                    // Network-level failure (e.g. connection reset by remote peer) - transient
                    throw new TransientIntakeException("Intake endpoint is unreachable (network connectivity failure).", networkEx);
                }
                catch (TaskCanceledException timeoutEx)
                {
                    // Request timeout - treat as transient
                    throw new TransientIntakeException("Intake request timed out.", timeoutEx);
                }

                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = await GetErrorFromResponse(response);
                        if (IsTransientFailure(response))
                        {
                            // Upstream dependency or account-level feature gate is unavailable - transient
                            throw new TransientIntakeException(error);
                        }
                        // Permanent failures, such as a 400 or a 403 with any other reason phrase,
                        // surface as HttpRequestException carrying the status and the body.
                        throw new HttpRequestException(error);
                    }

                    return new DocumentDescriptor(string.Empty, string.Empty, null, null);
                }
            }
        }

        public override async Task<QueueDescriptor[]> GetQueues()
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, "api/folder-monitor/queues");
            using (var response = await httpClient.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                var queues = JsonConvert.DeserializeObject<IEnumerable<QueueDescriptor>>(await response.Content.ReadAsStringAsync());
                return queues.ToArray();
            }
        }

        public override async Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId)
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/folder-monitor/queues/{queueId}/folders?includeSubFolders=true");
            using (var response = await httpClient.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                var folders = JsonConvert.DeserializeObject<IEnumerable<QueueFolderDescriptor>>(await response.Content.ReadAsStringAsync());
                return folders.ToArray();
            }
        }

        public override async Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string? queueId)
        {
            // Requests the first page of Pending documents. Take comes from
            // RetrievalDocumentBatchCount, skip is fixed at 0 and folderId is left empty. A null
            // queueId is written into the query as an empty value.
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.IntakeAddress, $"api/retrieval?queueId={queueId}&folderId=&take={processingSettings.RetrievalDocumentBatchCount}&skip=0&retrievalStatus=Pending&sort={processingSettings.SortOrder}");
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // A 204 passes EnsureSuccessStatusCode, so it is checked separately to return an empty
            // list instead of deserializing an empty body.
            if (response.StatusCode == HttpStatusCode.NoContent)
                return new List<RetrievalDocumentDetails>();

            var document = JsonConvert.DeserializeObject<RetrievalCountDetails>(await response.Content.ReadAsStringAsync());
            return document.Documents.ToArray();
        }

        public override async Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails)
        {
            // The responses collected here are returned undisposed, keyed by file name, and the
            // caller must dispose them.
            var httpResponses = new Dictionary<string, HttpResponseMessage>();
            var dispositionType = GetDispositionTypeForDownload(retrievalFileDetails.QueueId);
            // Distinct means a file name listed more than once is downloaded only once.
            var fileNames = retrievalFileDetails.RetrievalFileDetails.Select(x => x.FileName).Distinct();

            foreach (var file in fileNames)
            {
                var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/retrieval/{retrievalFileDetails.JobId}?fileName={Uri.EscapeDataString(file)}&name=&disposition={dispositionType}&zip=false");
                var response = await httpClient.SendAsync(request);
                // 401, 403 and 204 are returned like 200 instead of throwing, so the caller must
                // check each response's status before reading content. Any other status throws,
                // and that response and those gathered for earlier files are disposed, not returned.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.Forbidden && response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    response.Dispose();
                    foreach (var gathered in httpResponses.Values)
                        gathered.Dispose();
                    throw new Exception($"Unable to download document {retrievalFileDetails.JobId} error {response.StatusCode}");
                }
                httpResponses[file] = response;
                // Waits 500 ms after each kept response, so n distinct files take at least n times
                // 500 ms; four files, for example, add two seconds.
                await Task.Delay(500);
            }

            return httpResponses;
        }

        /// <summary>
        /// Returns the document's field values keyed by Guid, read from the JSON object in the
        /// response body.
        /// </summary>
        public override async Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey)
        {
            var request = CreateAuthenticatedRequest(HttpMethod.Get, settings.Address, $"api/folder-monitor/fields?documentid={documentId}&partitionKey={partitionKey}");
            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var documentFields = JsonConvert.DeserializeObject<Dictionary<Guid, string>>(await response.Content.ReadAsStringAsync());
            return documentFields;
        }

        public override async Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, UserSettings userSettings)
        {
            // Sets the shared Credential from the given user settings before building the request.
            // This call therefore works without a prior Authenticate, and it replaces whatever
            // Credential was set before.
            Credential = userSettings.ToCredential();
            var request = CreateAuthenticatedRequest(HttpMethod.Put, settings.Address, $"api/folder-monitor/{queueId}/folderMonitorRetentionSetting");
            request.Content = new StringContent(JsonConvert.SerializeObject(folderMonitorRetentionSetting), Encoding.UTF8, "application/json");

            using var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var folderMonitorRetention = JsonConvert.DeserializeObject<FolderMonitorRetentionSetting>(await response.Content.ReadAsStringAsync());
            return folderMonitorRetention;
        }
    }
}
