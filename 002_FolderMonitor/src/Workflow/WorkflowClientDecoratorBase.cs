using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace FolderMonitor.Workflow
{
    /// <summary>
    /// Defines the base implementation for an <see cref="IWorkflowClientDecorator"/>.
    /// </summary>
    public abstract class WorkflowClientDecoratorBase : IWorkflowClientDecorator
    {
        /// <summary>
        /// Initializes a new <see cref="WorkflowClientDecoratorBase"/> instance with the specified
        /// <see cref="IWorkflowClient"/>.
        /// </summary>
        /// <param name="client">The <see cref="IWorkflowClient"/> that the decorator instance wraps.</param>
        protected WorkflowClientDecoratorBase(IWorkflowClient client)
        {
            // A null client is rejected here, so every forwarding member below can call Client
            // without a check. All members are virtual and pass their arguments to the wrapped
            // client unchanged. A subclass overrides only the calls it alters; an override that
            // never calls the base method or Client leaves the wrapped client out of that call.
            Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Gets the <see cref="IWorkflowClient"/> that the <see cref="WorkflowClientDecoratorBase"/>
        /// instance decorates.
        /// </summary>
        public IWorkflowClient Client { get; }

        /// <summary>
        /// Gets or sets the <see cref="NetworkCredential"/> used by the <see cref="IWorkflowClient"/>
        /// implementation when authenticating requests.
        /// </summary>
        public NetworkCredential Credential
        {
            // The credential lives on the wrapped client, not on the decorator. With several
            // decorators stacked, reading it at any layer reaches the innermost client, so every
            // layer sees the same value.
            get => Client.Credential;
            // Setting it here changes the wrapped client for every holder of that client, not only
            // for callers going through this decorator.
            set => Client.Credential = value;
        }

        /// <summary>
        /// Authenticates a client using the specified <see cref="LoginRequest"/>.
        /// </summary>
        /// <param name="loginRequest">
        /// The <see cref="LoginRequest"/> specifying the client's request to authenticate.
        /// </param>
        /// <returns>An <see cref="AuthenticationResult"/> indicating the result of the authentication request.</returns>
        public virtual Task<AuthenticationResult> Authenticate(LoginRequest loginRequest) =>
            Client.Authenticate(loginRequest);

        /// <summary>
        /// Gets the collection of <see cref="FileType"/> instances supported by OnBase Intake.
        /// </summary>
        /// <returns>
        /// An asynchronous operation whose result is an array containing the intake
        /// file type descriptions.
        /// </returns>
        public virtual Task<FileType[]> GetIntakeFileTypes() => Client.GetIntakeFileTypes();

        /// <summary>
        /// Submits a file for OnBase intake processing using the specified source information.
        /// </summary>
        /// <param name="jobId">The Folder Monitor job identifier associated with the specified file.</param>
        /// <param name="filePath">The path to the file which should be submitted to intake.</param>
        /// <param name="queueId">
        /// The identifier of the OnBase Unity Forms queue to be specified in the document's metadata.
        /// </param>
        /// <param name="folderId">
        /// Optionally, the directory identifier of the Unity Forms directory to be specified in the document's metadata.
        /// </param>
        /// <returns>
        /// An asynchronous operation whose result is a <see cref="DocumentDescriptor"/>
        /// specifying the <see cref="DocumentDescriptor.DocumentId"/> of the OnBase document and
        /// the <see cref="DocumentDescriptor.ProcessId"/>.
        /// </returns>
        public virtual Task<DocumentDescriptor> SubmitToIntake(
                string jobId,
                string filePath,
                string queueId,
                string folderId = null) =>
            Client.SubmitToIntake(jobId, filePath, queueId, folderId);

        /// <summary>
        /// Gets the Unity Forms queue definitions for the current User.
        /// </summary>
        /// <returns>
        /// An asynchronous operation whose result is an array containing the queue definitions
        /// for the current user.
        /// </returns>
        public virtual Task<QueueDescriptor[]> GetQueues() =>
            Client.GetQueues();

        /// <summary>
        /// Gets the Unity Forms folder definitions for a given queue.
        /// </summary>
        /// <param name="queueId">The identifier of the Unity Forms queue to retrieve folders for.</param>
        /// <returns>
        /// An asynchronous operation whose result is an array containing the folder definitions
        /// for the specified queue.
        /// </returns>
        public virtual Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId) =>
            Client.GetFoldersForQueue(queueId);

        /// <summary>
        /// Gets the retrieval document details for the for the given file retrieval job
        /// </summary>
        /// <param name="retrievalFileDetails">The details of the retreival file job</param>
        /// <returns>A <see cref="System.Collections.Generic.Dictionary{String, HttpResponseMessage}"/>
        /// A <see cref="Dictionary{String, HttpResponseMessage}" /> mapping the downloaded file name to
        /// the <see cref="HttpResponseMessage"/> for the downloaded file</returns>
        public virtual Task<Dictionary<string, HttpResponseMessage>>
            DownloadRetrievalDocuments(RetrievalFileJob retrievalFileDetails) =>
                Client.DownloadRetrievalDocuments(retrievalFileDetails);

        /// <summary>
        /// Gets the retrieval document details from the specified queueId.
        /// </summary>
        /// <param name="queueId">The queueId used to get the retrieval document details from</param>
        /// <returns>
        /// An asynchronous operation whose result is an <see cref="RetrievalDocumentDetails"/> object that
        /// represents the document details from the document id that was retrieved from the specified queueId.
        /// </returns>
        public virtual Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId) =>
            Client.GetRetrievalDocuments(queueId);

        /// <summary>
        /// Gets the retrieval document properties for the given document id from the specified partition key.
        /// </summary>
        /// <param name="documentId">The documentId used to return the document properties</param>
        /// <param name="partitionKey">The partitionKey used to return document properties from this partition key</param>
        /// <returns>
        /// A <see cref="Dictionary{Guid, string}"/> of document property names and their values for
        /// the given document.
        /// </returns>
        public virtual Task<Dictionary<Guid, string>>
            RetrievalDocumentFields(string documentId, string partitionKey) =>
                Client.RetrievalDocumentFields(documentId, partitionKey);

        /// <summary>
        /// Updates the given queueId folder monitor retention setting.
        /// </summary>
        /// <param name="queueId">The unity form queueId that was selected from the folder monitor</param>
        /// <param name="folderMonitorRetentionSetting">The
        /// <see cref="FolderMonitorRetentionSetting"/> containing the options
        /// selected by the client.</param>
        /// <param name="userSettings">The user settings or credentials</param>
        /// <returns>An asynchronous operation whose result is the configured retention settings..</returns>
        public virtual Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(
            string queueId,
            FolderMonitorRetentionSetting folderMonitorRetentionSetting,
            FolderMonitor.Configuration.Models.UserSettings userSettings) =>
            Client.UpdateFolderMonitorRetentionSetting(queueId, folderMonitorRetentionSetting, userSettings);
    }
}
