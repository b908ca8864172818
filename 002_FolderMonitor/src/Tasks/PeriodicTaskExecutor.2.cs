using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace FolderMonitor.Tasks
{
    /// <summary>Implements a <seealso cref="ITaskExecutor"/> which restricts tasks from executing
    /// within a specified interval.</summary>
    public class PeriodicTaskExecutor : TaskExecutorDecoratorBase, IPeriodicTaskExecutor
    {
        /// <summary>The minimum interval between task executions.</summary>
        public TimeSpan ExecutionInterval { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>Stores the date of the last executed task.</summary>
        /// <value>When <see langword="null"/> there was no last task execution for this task.</value>
        public DateTime? LastExecution { get; private set; }

        /// <summary>Initializes an instance of the <paramref name="executor"/> object.</summary>
        /// <param name="executor">The task execution implementation to decorate.</param>
        /// <param name="systemLog">The system logger object used to log execution
        /// on the system.</param>
        /// <exception cref="ArgumentNullException">The value for <paramref name="systemLog"/>
        /// is <see langword="null"/>.</exception>
        /// <remarks>This is the recommended way to derive from this type or be instantiated
        /// in a module.</remarks>
        public PeriodicTaskExecutor(ITaskExecutor executor, ILogger systemLog)
            : base(executor, systemLog) { }

        /// <summary>Compares the <see cref="LastExecution"/> with <see cref="ExecutionInterval"/>
        /// and determines ifthis task should execute again or it has to wait.</summary>
        /// <param name="task">The task object requesting execution.</param>
        /// <param name="cancellationToken">token used to cancel the request.</param>
        /// <returns><see langword="true"/> of the time interval has been satisified since the last
        /// execution, otherwise <see langword="false"/> indicating the task should not execute yet.</returns>
        public override Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken)
        {
            // Before the first completed run, LastExecution is null, so the scheduled time is
            // MinValue and the task runs right away. Example: with a 10:00:00 last run and a 30 s
            // interval, nothing runs until 10:00:30.
            DateTime scheduledDate = this.LastExecution?.Add(this.ExecutionInterval) ?? DateTime.MinValue;
            // Uses local time, so a clock change can move the next run earlier or later.
            bool result = DateTime.Now >= scheduledDate;
            // The log only records the decision; the wrapped executor's OnExecute is not consulted
            // here.
            this.SystemLog.Verbose("Evaluating periodic task execution for {Task}\r\nScheduled: {Scheduled}\r\nResult: {Result}",
                task.GetType().Name, scheduledDate, result);
            return Task.FromResult(result);
        }

        /// <summary>
        /// The interval is counted from when a run finishes, not from when it starts, so a long run
        /// pushes the next one further back.
        /// </summary>
        public override Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken)
        {
            // Recorded after the run completes, whether or not it succeeded, because the caller
            // invokes this method after Execute.
            this.LastExecution = DateTime.Now;
            this.SystemLog.Verbose("Periodic task execution for {Task} completed\r\nExecuted: {Executed}",
                task.GetType().Name, this.LastExecution);
            return base.OnExecuteCompleted(task, cancellationToken);
        }
    }
}
