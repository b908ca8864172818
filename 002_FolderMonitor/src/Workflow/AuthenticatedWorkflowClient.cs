/*
 * Wraps another workflow client and refuses to forward calls until a credential is held.
 * Authenticate passes the login to the wrapped client and stores the converted result in
 * Credential only when the login succeeds. The six other overrides each call CheckCredentials
 * first and then delegate to Client unchanged. A failed login leaves any earlier Credential in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Workflow
{
    public class AuthenticatedWorkflowClient : WorkflowClientDecoratorBase
    {
        public AuthenticatedWorkflowClient(IWorkflowClient client) : base(client)
        {
        }

        /// <summary>
        /// Throws InvalidOperationException when Credential is null. The guarded methods are not
        /// async, so the exception is thrown directly at the call rather than inside a returned
        /// task.
        /// </summary>
        private void CheckCredentials()
        {
            if (Credential == null)
            {
                throw new InvalidOperationException("This method requires authentication. Set the Credential property and try again.");
            }
        }

        /// <summary>
        /// Authenticates and sets the <see cref="IWorkflowClient.Credential"/> property
        /// so that methods requiring authentication have access to it.
        /// </summary>
        public override async Task<AuthenticationResult> Authenticate(LoginRequest loginRequest)
        {
            var authenticationResult = await base.Authenticate(loginRequest);
            if (!authenticationResult.Success)
            {
                return authenticationResult;
            }
            // The result is turned into a credential through ToUserSettings and then ToCredential.
            // DefaultWorkflowClient.UpdateFolderMonitorRetentionSetting uses the same ToCredential
            // conversion on the user settings it receives.
            Credential = authenticationResult.ToUserSettings().ToCredential();
            return authenticationResult;
        }

        public override Task<FileType[]> GetIntakeFileTypes()
        {
            CheckCredentials();
            return Client.GetIntakeFileTypes();
        }

        public override Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string? folderId = null)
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

        public override Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails)
        {
            CheckCredentials();
            return Client.DownloadRetrievalDocuments(retrievalFileDetails);
        }

        public override Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string? queueId)
        {
            CheckCredentials();
            return Client.GetRetrievalDocuments(queueId);
        }
 
    }
}
