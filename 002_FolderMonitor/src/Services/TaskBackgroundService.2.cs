using Serilog;
using FolderMonitor.Tasks;
using Microsoft.Extensions.Hosting;
using FolderMonitor.Intake.Processing;
using FolderMonitor.Configuration.Models;

namespace FolderMonitor.Services
{
    /// <summary>
    /// Runs one task action in a loop on the thread pool until stopped; it can be started again
    /// after a stop.
    /// </summary>
    public class TaskBackgroundService : ITaskBackgroundService, IHostedService
    {
        private readonly ITaskExecutor taskExecutor;
        private readonly ITaskAction taskAction;
        private readonly ILogger systemLog;
        private CancellationTokenSource? cancellationTokenSource;
        private Task? serviceTask;

        public TaskBackgroundService(
                ITaskExecutor taskExecutor,
                ITaskAction taskAction,
                ILogger systemLog)
        {
            this.taskExecutor = taskExecutor ?? throw new ArgumentNullException(nameof(taskExecutor));
            this.taskAction = taskAction ?? throw new ArgumentNullException(nameof(taskAction));
            this.systemLog = systemLog ?? throw new ArgumentNullException(nameof(systemLog));
        }

        /// <summary>
        /// Waits the interrupt interval for the token to indicate a stop request is pending.
        /// </summary>
        /// <param name="token">A cancellation token.</param>
        /// <returns>True if a stop request was detected. Otherwise, false.</returns>
        private static bool StopRequested(CancellationToken token)
        {
            try
            {
                // Waits up to 100 ms per loop turn, which also paces the loop; returns true once
                // the token is cancelled.
                return token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100));
            }
            catch (OperationCanceledException) { return true; }
        }

        private async Task RunProcess(CancellationToken cancellationToken)
        {
            // Each pass runs three steps in order: OnExecute decides whether to run, Execute does
            // the work, and OnExecuteCompleted runs only after a completed operation.
            while (!StopRequested(cancellationToken))
            {
                try
                {
                    var shouldExecute = await taskExecutor.OnExecute(taskAction, cancellationToken);
                    if (!shouldExecute)
                        continue;

                    var operationComplete = await taskExecutor.Execute(taskAction, cancellationToken);
                    if (!operationComplete)
                        continue;

                    await taskExecutor.OnExecuteCompleted(taskAction, cancellationToken);
                }
                catch (OperationCanceledException) { /* No longer running. */ }
            }
        }

        /// <summary>
        /// Reads false after StopAsync clears the task, and also when the loop has ended on its
        /// own.
        /// </summary>
        public bool IsRunning => serviceTask != null && !serviceTask.IsCompleted;
        public DateTime? StartTime { get; private set; }
        public DateTime? StopTime { get; private set; }

        /// <summary>
        /// Start a task in the backgroundService.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token that will be cancelled when the host begins shutting down.</param>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Ignore start requests if the service task exists.
            if (this.serviceTask != null || cancellationTokenSource != null)
            {
                // This check runs outside the lock, so two concurrent starts can both pass it; the
                // lock only serializes the body.
                systemLog.Debug(
                    messageTemplate: "Start request for background service {Service} ignored: Service is already running",
                    propertyValues: taskAction.GetType().Name);

                return Task.CompletedTask;
            }

            // Thread safe.
            lock (this)
            {
                systemLog.Debug(
                    messageTemplate: "Starting background service {Service}",
                    propertyValues: taskAction.GetType().Name);

                // Set token propagnation notification to stop the service.
                cancellationTokenSource = new CancellationTokenSource();

                // Run the service process in the background on the thread pool.
                serviceTask = Task.Run(() =>
                {
                    // The loop observes this source's token, not the host token; the host token
                    // only cancels scheduling of Task.Run.
                    return RunProcess(cancellationTokenSource.Token);
                }, cancellationToken);

                // Set the start and stop times.
                StartTime = DateTime.Now;
                // StopTime is cleared so a restarted service does not report the previous stop.
                StopTime = null;

                systemLog.Debug(
                    messageTemplate: "Started background service {Service}",
                    propertyValues: taskAction.GetType().Name);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops a task that is running in the background service.
        /// </summary>
        /// <param name="cancellationToken">Indicates that the stop process has timed out.</param>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Ignore stop requests if the service task does not exist.
            if (serviceTask == null || cancellationTokenSource == null)
            {
                systemLog.Debug(
                    messageTemplate: "Stop request for background service {Service} ignored: Service is already stopped",
                    propertyValues: taskAction.GetType().Name);

                return Task.CompletedTask;
            }

            // Thread safe.
            lock (this)
            {
                systemLog.Debug(
                    messageTemplate: "Stopping background service {Service}",
                    propertyValues: taskAction.GetType().Name);

                // Notify the service task to request cancellation.
                cancellationTokenSource.Cancel();

                // Wait for and dispose of the service task. WaitAny does not throw for a loop that
                // ended faulted, so the fields are still cleared and a later start runs.
                Task.WaitAny(serviceTask);
                // The task is disposed only after Wait has returned, because disposing an
                // unfinished task throws.
                serviceTask.Dispose();

                // Dispose of the cancellationToken source.
                cancellationTokenSource.Dispose();

                // Set the start and stop times.
                StopTime = DateTime.Now;

                // Both fields are cleared so a later StartAsync passes its guard and creates a new
                // loop.
                serviceTask = null;
                cancellationTokenSource = null;

                systemLog.Debug(
                    messageTemplate: "Stopped background service {Service}",
                    propertyValues: taskAction.GetType().Name);
            }

            return Task.CompletedTask;
        }
    }
}
