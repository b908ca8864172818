/*
 * Guards a wrapped workflow client behind a stored credential. Authenticate forwards to the
 * wrapped client and, on success, turns the result into a NetworkCredential held in Credential.
 * Each other method overridden here first checks that Credential is set, throwing
 * InvalidOperationException if not, then forwards the call unchanged. Callers must therefore
 * authenticate, or assign Credential, before asking for file types, queues, folders, intake
 * submission or retrieval.
 */
using System.Net.Http;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Workflow
{
    /// <summary>
    ///     Wraps an <see cref="IWorkflowClient" /> to add authentication checks.
    /// </summary>
    public class AuthenticatedWorkflowClient : WorkflowClientDecoratorBase
    {
        public AuthenticatedWorkflowClient(IWorkflowClient client) : base(client)
        {
        }

        /// <summary>
        /// Only checks for null; the credential's contents are not examined.
        /// </summary>
        private void CheckCredentials()
        {
            if (Credential != null)
            {
                return;
            }

            throw new InvalidOperationException("This method requires authentication. Set the Credential property and try again.");
        }

        public override async Task<AuthenticationResult> Authenticate(LoginRequest loginRequest)
        {
            // Intercept and record credentials for subsequent calls
            var response = await base.Authenticate(loginRequest);
            // A failed result is passed back without touching Credential, so any credential stored
            // earlier stays in effect.
            if (!response.Success)
            {
                return response;
            }

            // The result is converted through user settings; from here on the guarded methods stop
            // throwing.
            Credential = response.ToUserSettings().ToCredential();

            return response;
        }

        public override Task<FileType[]> GetIntakeFileTypes()
        {
            CheckCredentials();
            return Client.GetIntakeFileTypes();
        }

        public override Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string folderId = null)
        {
            CheckCredentials();
            return Client.SubmitToIntake(jobId, filePath, queueId, folderId);
        }

        public override Task<QueueDescriptor[]> GetQueues()
        {
            CheckCredentials();
            return Client.GetQueues();
        }

        public override Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId)
        {
            CheckCredentials();
            return Client.GetFoldersForQueue(queueId);
        }

        public override Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails, bool isReferralDownload = false)
        {
            CheckCredentials();
            return Client.DownloadRetrievalDocuments(retrievalFileDetails, isReferralDownload);
        }

        public override Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId)
        {
            CheckCredentials();
            return Client.GetRetrievalDocuments(queueId);
        }
    }
}
