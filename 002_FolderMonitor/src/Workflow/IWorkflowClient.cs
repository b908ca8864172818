using FolderMonitor.Workflow.Models;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;

namespace FolderMonitor.Workflow;

/// <summary>Interface for classes that communication with Workflow resources.</summary>
public interface IWorkflowClient
{
    /// <summary>The credential that should be used to perform authenticated actions.</summary>
    NetworkCredential Credential { get; set; }

    /// <summary>Validates login data and, optionally, retrieves permissions of an authenticated user.</summary>
    Task<AuthenticationResult> Authenticate(LoginRequest loginRequest);

    /// <summary>Gets descriptors of file types supported by Workflow Intake V2.</summary>
    Task<FileType[]> GetIntakeFileTypes();

    /// <summary>Submits a file descriptor to Workflow Intake V2.</summary>
    /// <param name="jobId">Unique job identifier.</param>
    /// <param name="filePath">Absolute path to the file descriptor for submission.</param>
    /// <param name="queueId">Unique queue ID for submission.</param>
    /// <param name="folderId">Unique folder ID for submission.</param>
    Task<DocumentDescriptor> SubmitToIntake(string jobId, string filePath, string queueId, string? folderId = null);

    /// <summary>
    /// Returns an array, possibly empty, of queue descriptors.
    /// </summary>
    Task<QueueDescriptor[]> GetQueues();

    /// <summary>
    /// Folders are fetched for one queue per call, so listing every queue's folders takes one call
    /// each.
    /// </summary>
    Task<QueueFolderDescriptor[]> GetFoldersForQueue(string queueId);

    /// <summary>Updates the retention setting for a specified queue</summary>
    /// <param name="queueId">The ID of the queue that needs to be updated.</param>
    /// <param name="folderMonitorRetentionSetting">The new retention setting for the specified queue.</param>
    /// <param name="userSettings">Object that gives access to the customer name associated to the queue.</param>
    Task<FolderMonitorRetentionSetting> UpdateFolderMonitorRetentionSetting(string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting, UserSettings userSettings);

    /// <summary>
    /// Lists documents available for retrieval from one queue; downloading them is a separate call
    /// taking a job.
    /// </summary>
    Task<IEnumerable<RetrievalDocumentDetails>> GetRetrievalDocuments(string queueId);

    /// <summary>Downloads a document from Workflow via the retrieval endpoints</summary>
    Task<Dictionary<string,HttpResponseMessage>> DownloadRetrievalDocuments(RetrievalFileJob? retrievalFileDetails);
    
    /// <summary>
    /// Returns field values keyed by Guid; both the document ID and its partition key are needed to
    /// locate the document.
    /// </summary>
    Task<Dictionary<Guid, string>> RetrievalDocumentFields(string documentId, string partitionKey);
}
