using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace FolderMonitor.Workflow
{
    /// <summary>Serves as the base decorator for calling into a wrapped <see cref="IWorkflowClient"/>.</summary>
    /// <remarks>By providing this async compatible layer that collectively calls into
    /// all of the core <see cref="IWorkflowClient"/> methods we're able to extend
    /// a core client to provide logging and caching using the decoration pattern.
    /// See <seealso href="https://en.wikipedia.org/wiki/Decorator_pattern"/> for an
    /// overview and on decorator patterns.</remarks>
    public abstract class WorkflowClientDecoratorBase : IWorkflowClientDecorator
    {
        /// <summary>Wraps an instance of <see cref="IWorkflowClient"/> to provide additional
        /// or forwarding services.</summary>
        /// <param name="client">The client to decorate.</param>
        /// <exception cref="ArgumentNullException">The value for <paramref name="client"/> is <see langword="null"/>.</exception>
        protected WorkflowClientDecoratorBase(IWorkflowClient client)
        {
            // Every forwarding member below dereferences Client, so a null client is rejected here
            // rather than on the first call.
            this.Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>Provides access to the wrapped client implementation.</summary>
        public IWorkflowClient Client { get; }

        /// <summary>
        /// Reads and writes go straight to the wrapped client, so the credential set through any
        /// decorator is the one the inner client uses.
        /// </summary>
        public NetworkCredential Credential
        {
            get => this.Client.Credential;
            set => this.Client.Credential = value;
        }

        /// <summary>
        /// Each member is virtual and only forwards; a derived decorator overrides just the calls
        /// it adds behaviour to and inherits the rest.
        /// </summary>
        public virtual Task<AuthenticationResult> Authenticate(LoginRequest loginRequest) => this.Client.Authenticate(loginRequest);
        public virtual Task<FileType[]> GetIntakeFileTypes() => this.Client.GetIntakeFileTypes();
        /// <summary>
        /// The folderId default of null is repeated here so callers of the decorator can omit it
        /// just as with the wrapped client.
        /// </summary>
        public virtual Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string folderId = null)
            => this.Client.SubmitToIntake(jobId, filePath, queueId, folderId);
        public virtual Task<QueueDescriptor[]> GetQueues() => this.Client.GetQueues();
        public virtual Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId) => this.Client.GetFoldersForQueue(queueId);
        /// <summary>
        /// Returns the wrapped client's dictionary of responses as is; this layer neither disposes
        /// nor copies the messages.
        /// </summary>
        public virtual Task<Dictionary<string, HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails, bool isReferralDownload = false)
            => this.Client.DownloadRetrievalDocuments(retrievalFileDetails, isReferralDownload);
        public virtual Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId) => this.Client.GetRetrievalDocuments(queueId);
        public virtual Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey) => this.Client.RetrievalDocumentFields(documentId, partitionKey);
        /// <summary>
        /// The user settings are passed through unchanged together with the queue id and the new
        /// retention values.
        /// </summary>
        public virtual Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, UserSettings userSettings)
            => this.Client.UpdateFolderMonitorRetentionSetting(queueId, folderMonitorRetentionSetting, userSettings);
    }
}
