using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace FolderMonitor.Tasks
{
    /// <summary>Abstract decorator base to simplify implementing task action decorators.</summary>
    public abstract class TaskExecutorDecoratorBase : ITaskExecutorDecorator
    {
        /// <summary>Initializes a new <seealso cref="ITaskAction"/> decorator object.</summary>
        /// <param name="executor">The task execution implementation to decorate.</param>
        /// <param name="systemLog">The system logger object used to log execution
        /// on the system.</param>
        /// <exception cref="ArgumentNullException">Occurs if any parameter value is a
        /// <see langword="null"/> reference.</exception>
        protected TaskExecutorDecoratorBase(ITaskExecutor executor, ILogger systemLog)
        {
            // The logger is checked first, so when both arguments are null the exception names
            // systemLog.
            this.SystemLog = systemLog
                ?? throw new ArgumentNullException(nameof(systemLog));

            this.Executor = executor
                ?? throw new ArgumentNullException(nameof(executor));
        }

        /// <summary>Provides access to the underlying executor implementation.</summary>
        public ITaskExecutor Executor { get; }

        /// <summary>
        /// Exposed to derived decorators so they can log their own decisions.
        /// </summary>
        protected ILogger SystemLog { get; }

        /// <summary>Virtualized method which relays to the wrapped executor instance.</summary>
        /// <param name="task">The task being evaluated for execution.</param>
        /// <param name="cancellationToken">A token which allows execution to be canceled.</param>
        /// <returns><see langword="true"/> of the task should execute, otherwise
        /// <see langword="false"/> to skip task execution as indicated.</returns>
        public virtual Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken)
            => this.Executor.OnExecute(task, cancellationToken);

        /// <summary>Virtualized method which relays to the wrapped executor instance.</summary>
        /// <param name="task">The task being evaluated for execution.</param>
        /// <param name="cancellationToken">A token which allows execution to be canceled.</param>
        /// <returns>A task reference indicating the result of the task event.</returns>
        public virtual Task<bool> Execute(ITaskAction task, CancellationToken cancellationToken)
            => this.Executor.Execute(task, cancellationToken);

        /// <summary>Virtualized method which relays to the wrapped executor instance.</summary>
        /// <param name="task">The task being evaluated for execution.</param>
        /// <param name="cancellationToken">A token which allows execution to be canceled.</param>
        /// <returns>A task reference indicating the result of the task event.</returns>
        public virtual Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken)
            => this.Executor.OnExecuteCompleted(task, cancellationToken);
    }
}
