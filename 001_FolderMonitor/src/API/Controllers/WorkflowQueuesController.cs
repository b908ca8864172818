namespace FolderMonitor.API.Controllers
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using FolderMonitor.Configuration.Models;
    using FolderMonitor.Data;
    using FolderMonitor.Tasks.Configuration;
    using FolderMonitor.Workflow;
    using FolderMonitor.Workflow.Models;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;

    /// <summary>
    /// Defines workflow queues endpoints.
    /// </summary>
    [Route("api/workflow/queues")]
    public class WorkflowQueuesController : APIControllerBase
    {
        #region Private Storage

        /// <summary>
        /// A repository for storing user settings.
        /// </summary>
        private readonly IRepository<UserSettings> userRepository;

        /// <summary>
        /// A repository for storing queue information.
        /// </summary>
        private readonly IRepository<UserQueues> queuesRepository;

        /// <summary>
        /// A task for updating queue information.
        /// </summary>
        private readonly IUserQueueUpdateTask updateTask;

        /// <summary>
        /// A client to use for communicating with the workflow API.
        /// </summary>
        private readonly IWorkflowClient workflowClient;

        #endregion
        #region Constructors

        /// <summary>
        /// Creates a new instance of the WorkflowQueuesController object.
        /// </summary>
        /// <param name="userRepository">The repository for user settings.</param>
        /// <param name="queuesRepository">The repository for queue information.</param>
        /// <param name="updateTask">A task for updating queue information.</param>
        /// <param name="workflowClient">A client to use for communication with the workflow API.</param>
        public WorkflowQueuesController(
            IRepository<UserSettings> userRepository,
            IRepository<UserQueues> queuesRepository,
            IUserQueueUpdateTask updateTask,
            IWorkflowClient workflowClient)
        {
            // Null checks run when the container builds the controller, so a missing registration
            // fails at construction instead of on first use.
            this.queuesRepository = queuesRepository ?? throw new System.ArgumentNullException(nameof(queuesRepository));
            this.updateTask = updateTask ?? throw new System.ArgumentNullException(nameof(updateTask));
            this.userRepository = userRepository ?? throw new System.ArgumentNullException(nameof(userRepository));
            this.workflowClient = workflowClient ?? throw new System.ArgumentNullException(nameof(workflowClient));
        }

        #endregion
        #region Methods

        /// <summary>
        /// Gets all queues for the current user based on previously retrieved information.
        /// </summary>
        /// <returns>A list of queue descriptors.</returns>
        [HttpGet]
        public ActionResult<IEnumerable<QueueDescriptor>> GetQueues()
        {
            // Passing a new instance appears to select the single stored settings record; the
            // queue cache is read the same way.
            var settings = this.userRepository.Read(new UserSettings());
            var queues = this.queuesRepository.Read(new UserQueues());

            // Invalidate cached queues of a different account
            if (settings.AccountNumber != queues.AccountNumber)
            {
                // A cache filled under another account number is treated as empty, so the caller
                // gets an empty list rather than queues from another account.
                return new ActionResult<IEnumerable<QueueDescriptor>>(new QueueDescriptor[0]);
            }

            // Return mapped data
            return new ActionResult<IEnumerable<QueueDescriptor>>(queues.Queues.Select(q => new QueueDescriptor(q)));
        }

        /// <summary>
        /// Gets all folders of the given queue based on previously retrieved information.
        /// </summary>
        /// <param name="queueId">The targeted queue identifier.</param>
        [HttpGet("{queueId}/folders")]
        [ProducesResponseType(404)]
        public ActionResult<IEnumerable<QueueFolderDescriptor>> GetQueueFolders([BindRequired, FromRoute] string queueId)
        {
            var settings = this.userRepository.Read(new UserSettings());
            var queues = this.queuesRepository.Read(new UserQueues());

            // Invalidate cached queues of a different account
            if (settings.AccountNumber != queues.AccountNumber)
            {
                // A cache from another account gives an empty list, not a 404, so an unknown queue
                // is reported only for the current account's cache.
                return new ActionResult<IEnumerable<QueueFolderDescriptor>>(new QueueFolderDescriptor[0]);
            }

            // Check if queue exists before returning a 404
            var target = queues.Queues.SingleOrDefault(q => string.Equals(q.Id, queueId, System.StringComparison.InvariantCultureIgnoreCase));
            // The lookup ignores case, and SingleOrDefault throws if two cached ids match the same
            // route value, so ids must be unique ignoring case.
            if (target is null)
            {
                return NotFound("The requested queue does not exist.");
            }

            // Return queue folders if they exist
            return new ActionResult<IEnumerable<QueueFolderDescriptor>>(target.FlattenFolders());
        }

        /// <summary>
        /// Updates the queues by fetching it from the workflow service.
        /// </summary>
        /// <returns>A list of queue descriptors.</returns>
        [HttpPost]
        public async Task<ActionResult<IEnumerable<QueueDescriptor>>> UpdateQueues()
        {
            // Fetch latest queues and store them,
            await this.updateTask.Execute(CancellationToken.None);

            // Return stored queues.
            var queues = queuesRepository.Read(new UserQueues());
            return new ActionResult<IEnumerable<QueueDescriptor>>(queues.Queues.Select(q => new QueueDescriptor(q)));
        }

        /// <summary>
        /// Updates folder monitor retention settings for the given queue.
        /// </summary>
        /// <param name="queueId">The targeted queue identifier.</param>
        /// <param name="folderMonitorRetentionSetting">The new setting information.</param>
        /// <returns>Possibly updated summary setting information.</returns>
        [HttpPut("{queueId}/folderMonitorRetentionSetting")]
        public async Task<ActionResult<FolderMonitorRetentionSetting>> UpdateFolderMonitorRetentionSetting(
            string queueId, FolderMonitorRetentionSetting folderMonitorRetentionSetting)
        {
            var settings = this.userRepository.Read(new UserSettings());
            // The workflow service is called before the cache is touched, so a failing call leaves
            // the cached setting unchanged.
            var result = await this.workflowClient.UpdateFolderMonitorRetentionSetting(queueId, folderMonitorRetentionSetting, settings);

            // A null result skips the cache update, so the cache changes only when the service
            // returns a setting.
            if (!(result is null))
            {
                var queues = this.queuesRepository.Read(new UserQueues());
                // This match is case-sensitive, unlike the folder lookup, so a route id that
                // differs only in case leaves the cache as it is.
                var target = queues.Queues.SingleOrDefault(x => x.Id == queueId);

                // A queue missing from the cache is not added; the next queue refresh picks up the
                // new setting.
                if (!(target is null))
                {
                    // The cache stores the setting the service returned, which may differ from the
                    // request.
                    target.FolderMonitorRetentionSetting = result;
                    // The whole queue record is written back, so any other change made to the
                    // cache between the read and this write is overwritten.
                    queuesRepository.Write(queues);
                }
            }

            return Ok(result);
        }

        #endregion
    }
}
