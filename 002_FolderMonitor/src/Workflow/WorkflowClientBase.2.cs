/*
 * Declares every IWorkflowClient operation abstract, leaving each concrete client to implement
 * them all. The only shared state is the settable Credential.
 */
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace FolderMonitor.Workflow
{
    public abstract class WorkflowClientBase : IWorkflowClient
    {
        /// <summary>
        /// Implementations read this to authenticate their requests. The property is public and
        /// settable, and the HTTP client itself reassigns it during retention updates.
        /// </summary>
        public NetworkCredential Credential { get; set; }

        public abstract Task<AuthenticationResult> Authenticate(LoginRequest loginRequest);
        public abstract Task<FileType[]> GetIntakeFileTypes();
        public abstract Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string folderId = null);
        public abstract Task<QueueDescriptor[]> GetQueues();
        public abstract Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId);
        public abstract Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId);
        /// <summary>
        /// The overrides repeat the false default because C# takes default argument values from the
        /// static type at the call site.
        /// </summary>
        public abstract Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails, bool isReferralDownload = false);
        public abstract Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey);
        public abstract Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, Configuration.Models.UserSettings userSettings);
    }
}
