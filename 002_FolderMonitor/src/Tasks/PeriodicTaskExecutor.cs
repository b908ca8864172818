using Serilog;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks
{
    /// <summary>
    /// Defines a decorated <see cref="ITaskExecutor"/> that executes tasks at a specified interval.
    /// </summary>
    public class PeriodicTaskExecutor : TaskExecutorDecoratorBase, IPeriodicTaskExecutor
    {
        /// <summary>
        /// Gets or sets the <see cref="TimeSpan"/> indicating the execution interval for the task
        /// executor instance.
        /// </summary>
        public TimeSpan ExecutionInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Initializes a new <see cref="PeriodicTaskExecutor"/> instance with the specified <see
        /// cref="ITaskExecutor"/> and <see cref="ILogger"/>.
        /// </summary>
        /// <param name="executor">The <see cref="ITaskExecutor"/> that the decorator instance decorates.</param>
        /// <param name="systemLog">The <see cref="ILogger"/> used to log task execution message.</param>
        public PeriodicTaskExecutor(ITaskExecutor executor, ILogger systemLog)
            : base(executor, systemLog)
        {
        }

        /// <summary>
        /// Called when the task's execution is about to be evaluated.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task being executed.</param>
        /// <param name="cancellationToken">The cancellation token used to cancel task execution.</param>
        /// <returns>
        /// A <see cref="Task"/> whose result is <see langword="true"/> if the task should be
        /// executed; otherwise <see langword="false"/> to cancel task execution.
        /// </returns>
        public override Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken)
        {
            // A task that has never run gets MinValue, so the first evaluation always runs. After
            // that the interval counts from completion, not from start: with the default 30
            // seconds and a run ending at 10:00:20, the next run is allowed from 10:00:50.
            var nextExecution = LastExecution.HasValue
                ? LastExecution.Value + ExecutionInterval
                : DateTime.MinValue;
            // Local time is used on both sides, so a clock or daylight-saving change moves the
            // next run. This only answers when asked and schedules nothing itself. The inner
            // executor's OnExecute is not consulted; only the interval decides.
            var result = DateTime.Now >= nextExecution;

            SystemLog.Verbose(
                "Evaluating periodic task execution for {Task}\r\nScheduled: {Scheduled}\r\n" +
                "Result: {Result}",
                task.GetType().Name,
                nextExecution,
                result);

            return Task.FromResult(result);
        }

        /// <summary>
        /// Called immediately after the task has completed execution.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task that was executed.</param>
        /// <param name="cancellationToken">The cancellation token provided in case task processing must be rolled back.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation.
        /// </returns>
        public override Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken)
        {
            // Stamped after the run finishes, so a long run pushes the next one back by its own
            // duration. Each executor instance keeps its own timestamp.
            LastExecution = DateTime.Now;

            SystemLog.Verbose(
                "Periodic task execution for {Task} completed\r\nExecuted: {Executed}",
                task.GetType().Name,
                LastExecution);

            // Forwards so the inner executor still performs its completion step.
            return base.OnExecuteCompleted(task, cancellationToken);
        }

        /// <summary>
        /// Gets or sets the date and time when the task action was last executed.
        /// </summary>
        public DateTime? LastExecution
        {
            get;
            private set;
        }
    }
}
