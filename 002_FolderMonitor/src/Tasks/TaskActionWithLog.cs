using Serilog;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks
{
    /// <summary>
    /// Defines the base implementation for an <see cref="ITaskAction"/>
    /// </summary>
    public abstract class TaskActionWithLog : ITaskAction
    {
        /// <summary>
        /// Gets the system <see cref="ILogger"/> instance used for logging.
        /// </summary>
        protected ILogger SystemLog { get; }

        /// <summary>
        /// Initializes a new <see cref="TaskActionWithLog"/> instance using the specified
        /// <see cref="ILogger"/>.
        /// </summary>
        /// <param name="systemLog">The <see cref="ILogger"/> used for logging.</param>
        protected TaskActionWithLog(ILogger systemLog)
        {
            // A null logger is rejected at construction, so derived Execute implementations can
            // log without checking SystemLog.
            SystemLog = systemLog ?? throw new ArgumentNullException(nameof(systemLog));
        }

        /// <summary>
        /// Executes the logic for the task.
        /// </summary>
        /// <param name="cancellationToken">The signal used to cancel task execution.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation.
        /// </returns>
        public abstract Task Execute(CancellationToken cancellationToken);
    }
}
