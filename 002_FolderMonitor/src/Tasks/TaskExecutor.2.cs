/*
 * Innermost task executor. OnExecute approves any non-null task, and OnExecuteCompleted only
 * checks for null. Execute runs the task and turns any thrown exception into a logged false
 * result. The decorators built on TaskExecutorDecoratorBase wrap this class and pass their calls
 * down to these methods.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using System.Threading;

namespace FolderMonitor.Tasks
{
    public class TaskExecutor : ITaskExecutor
    {
        private readonly ILogger systemLog = null;

        public TaskExecutor(ILogger systemLog)
        {
            this.systemLog = systemLog
                ?? throw new ArgumentNullException(nameof(systemLog));
        }

        public Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken)
        {
            _ = task ?? throw new ArgumentNullException(nameof(task));
            return Task.FromResult(true);
        }

        public async Task<bool> Execute(ITaskAction task, CancellationToken cancellationToken)
        {
            _ = task ?? throw new ArgumentNullException(nameof(task));
            this.systemLog.Debug("Execution started for task {Task}", task.GetType().Name);
            // Starts as true, so a task that finishes without throwing counts as a success; only
            // the catch block sets it to false.
            bool result = true;
            try
            {
                await task.Execute(cancellationToken);
            }
            catch (Exception error)
            {
                // Every exception is caught here and reported as false rather than rethrown,
                // including one raised by cancellation.
                this.systemLog.Error(error, "Execution of task {Task} threw an exception", task.GetType().Name);
                result = false;
            }
            finally
            {
                // Logged in finally, so the completion entry is written whether the task succeeded
                // or threw.
                this.systemLog.Debug("Execution completed for task {Task}\r\nResult: {Result}",
                    task.GetType().Name, result);
            }
            return result;
        }

        public Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken)
        {
            _ = task ?? throw new ArgumentNullException(nameof(task));
            return Task.CompletedTask;
        }
    }
}
