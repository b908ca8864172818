using Serilog;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks
{
    /// <summary>
    /// Defines the base implementation for an <see cref="ITaskExecutorDecorator"/>.
    /// </summary>
    public abstract class TaskExecutorDecoratorBase : ITaskExecutorDecorator
    {
        /// <summary>
        /// Gets the system <see cref="Serilog.ILogger"/> instance.
        /// </summary>
        protected ILogger SystemLog { get; }

        /// <summary>
        /// Gets the <see cref="ITaskExecutor"/> that beings decorated (the decorator target).
        /// </summary>
        public ITaskExecutor Executor { get; }

        /// <summary>
        /// Initializes a new <see cref="TaskExecutorDecoratorBase"/> instance with the specified
        /// <see cref="ITaskExecutor"/> and <see cref="Serilog.ILogger"/>.
        /// </summary>
        /// <param name="executor">The <see cref="ITaskExecutor"/> to be decorated.</param>
        /// <param name="systemLog">The <see cref="Serilog.ILogger"/> used to log messages.</param>
        protected TaskExecutorDecoratorBase(ITaskExecutor executor, ILogger systemLog)
        {
            // Both arguments are required. Every member forwards to Executor by default. An
            // override that does not call the base method or Executor removes the inner executor
            // from that step, as PeriodicTaskExecutor does for OnExecute.
            SystemLog = systemLog ?? throw new ArgumentNullException(nameof(systemLog));
            Executor = executor ?? throw new ArgumentNullException(nameof(executor));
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
        public virtual Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken) =>
            Executor.OnExecute(task, cancellationToken);

        /// <summary>
        /// Called to execute the task specified the <see cref="ITaskAction"/>.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task to be executed.</param>
        /// <param name="cancellationToken">The cancellation token used to cancel execution.</param>
        /// <returns></returns>
        public virtual Task<bool> Execute(ITaskAction task, CancellationToken cancellationToken) =>
            Executor.Execute(task, cancellationToken);

        /// <summary>
        /// Called immediately after the task has completed execution.
        /// </summary>
        /// <param name="task">The <see cref="ITaskAction"/> encapsulating the task that was executed.</param>
        /// <param name="cancellationToken">The cancellation token provided in case task processing must be rolled back.</param>
        /// <returns>
        /// A <see cref="Task"/> representing the operation.
        /// </returns>
        public virtual Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken) =>
            Executor.OnExecuteCompleted(task, cancellationToken);
    }
}
