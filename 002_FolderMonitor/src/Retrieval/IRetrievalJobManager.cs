using FolderMonitor.Retrieval.Models;

namespace FolderMonitor.Retrieval;

/// <summary>Interface for classes that manage jobs pending an action.</summary>
public interface IRetrievalJobManager
{
    /// <summary>Add a job to a queue of jobs pending a defined action.</summary>
    /// <param name="file">
    /// A job that needs to be added to the queue of pending jobs.
    /// </param>
    void AddPending(RetrievalFileJob file);
    
    /// <summary>Remove a job from a queue of jobs pending a defined action.</summary>
    /// <param name="file">
    /// A job that needs to be removed from the queue of pending jobs.
    /// </param>
    void RemovePending(RetrievalFileJob file);

    /// <summary>Gets all RetrievalFileJobs that are pending.</summary>
    /// <param name="queueId">
    /// The Id of the Queue associated to the RetrievalFileJobs.
    /// </param>
    /// <param name="queuePath">
    /// The Path to the QueueFolder the Retrieval files are stored in.
    /// </param>
    /// <param name="downloadCount">
    /// The number of pending jobs to be returned.
    /// </param>
    List<RetrievalFileJob> GetPendingFiles(string queueId, string queuePath, int downloadCount);

}
