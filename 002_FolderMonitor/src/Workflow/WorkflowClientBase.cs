/*
 * Abstract base for workflow clients: every operation is abstract, and the only shared state is
 * the settable Credential. Credential is assigned by callers, by the authenticating decorator
 * after a login, or by UpdateFolderMonitorRetentionSetting. DefaultWorkflowClient reads it to
 * build each authenticated request. DefaultWorkflowClient and TestWorkflowClient both derive from
 * this class.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Workflow
{
    public abstract class WorkflowClientBase : IWorkflowClient
    {
        public abstract Task<AuthenticationResult> Authenticate(LoginRequest loginRequest);
        
        /// <summary>
        /// Null until assigned. Nothing here checks it, so any guard against a missing credential
        /// has to live in a caller or a decorator.
        /// </summary>
        public NetworkCredential Credential { get; set; }

        public abstract Task<FileType[]> GetIntakeFileTypes();
        public abstract Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string? folderId = null);
        public abstract Task<QueueDescriptor[]> GetQueues();
        public abstract Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId);
        public abstract Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string? queueId);
        public abstract Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails);
        public abstract Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey);
        public abstract Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, UserSettings userSettings);
    }
}
