using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake;

/// <summary>Interface for classes that manage jobs pending an action.</summary>
public interface IJobManager
{
    /// <summary>Add a job to a queue of jobs pending a defined action.</summary>
    /// <param name="file">
    /// A job that needs to be added to the queue of pending jobs.
    /// </param>
    void AddPending(IntakeFileJob file);
    
    /// <summary>Remove a job from a queue of jobs pending a defined action.</summary>
    /// <param name="file">
    /// A job that needs to be removed from the queue of pending jobs.
    /// </param>
    void RemovePending(IntakeFileJob file);

    /// <summary>Check to see if an intake file already has a corresponding running job.</summary>
    /// <param name="file">
    /// This is an instance of an intake file, the data being used is the IntakeJobIdentifier, as this is what distinguishes a job.
    /// For every IntakeJobIdentifier, there will be a corresponding job running until it is submitted, which is what will return true, 
    /// alternatively unsubmitted jobs where the client had some error return false.
    /// </param>
    bool CheckPending(IntakeFile file);

    /// <summary>Gets all IntakeFileJobs that are pending.</summary>
    /// <param name="folder">
    /// This are the folders containing the information given to jobs, by checking that the FolderPath of the job is equal to the given folder
    /// Jobs are added in the file intake portion of the application
    /// </param>
    IEnumerable<IntakeFileJob> EnumeratePending(IntakeFolder folder);
}
