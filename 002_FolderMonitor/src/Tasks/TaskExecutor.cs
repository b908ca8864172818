using Serilog;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks
{
    /// <summary>
    /// Defines a task execution process that allows logic execution and support optional
    /// pre and post execution procedures.
    /// </summary>
    public class TaskExecutor : ITaskExecutor
    {
        /// <summary>
        /// Contains the system log instance.
        /// </summary>
        private readonly ILogger systemLog;

        /// <summary>
        /// Initializes a new <see cref="TaskExecutor"/> instance using the specified <see
        /// cref="ILogger"/>.
        /// </summary>
        /// <param name="systemLog">The instance used for logging</param>
        public TaskExecutor(ILogger systemLog)
        {
            this.systemLog = systemLog ?? throw new ArgumentNullException(nameof(systemLog));
        }

        /// <summary>
        /// Called when the task action should be evaluated to determine if it should be executed.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task being executed.</param>
        /// <param name="cancellationToken">The cancellation token provided in case task processing must be canceled.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation whose result is a flag indicating whether the task
        /// should be executed (<see langword="true" />=Yes).
        /// </returns>
        public Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken)
        {
            if (task is null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // The plain executor never vetoes a run; decorators decide scheduling.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Called to execute the encapsulated task.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task to be executed.</param>
        /// <param name="cancellationToken">The cancellation token used to cancel execution.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation whose result is a flag indicating whether the task
        /// was executed successfully (<see langword="true" />).
        /// </returns>
        public async Task<bool> Execute(ITaskAction task, CancellationToken cancellationToken)
        {
            if (task is null)
            {
                // Because the method is async, this throw comes back as a faulted task rather than
                // being raised at the call site. It surfaces when the result is awaited.
                throw new ArgumentNullException(nameof(task));
            }

            systemLog.Debug("Execution started for task {Task}", task.GetType().Name);
            var result = true;

            // Any exception from the task, including OperationCanceledException from cancellation,
            // is logged and turned into a false result, so a failing task never propagates out of
            // the executor.
            try
            {
                await task.Execute(cancellationToken);
            }
            catch (Exception ex)
            {
                systemLog.Error(ex, "Execution of task {Task} threw an exception", task.GetType().Name);
                result = false;
            }
            finally
            {
                // Logged in finally, so the completion entry is written on both success and
                // failure, after any error entry.
                systemLog.Debug(
                    "Execution completed for task {Task}\r\nResult: {Result}",
                    task.GetType().Name,
                    result);
            }

            return result;
        }

        /// <summary>
        /// Called when the task action has completed execution.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task that was executed.</param>
        /// <param name="cancellationToken">The cancellation token provided in case task processing must be rolled back.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation.
        /// </returns>
        public Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken)
        {
            if (task is null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            return Task.CompletedTask;
        }
    }
}
