/*
 * Runs one task action in a repeating background loop that can be started and stopped as a hosted
 * service. Each pass asks the executor whether to run, runs the action, and calls the completion
 * step only after a successful run, with about 100 ms between passes. StartAsync creates a
 * cancellation source and the loop task. StopAsync cancels the source, waits for the loop to end,
 * and clears both fields so that a later StartAsync can begin again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FolderMonitor.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace FolderMonitor.Services
{
    public class TaskBackgroundService : ITaskBackgroundService, IHostedService
    {
        private readonly ITaskExecutor taskExecutor;
        private readonly ITaskAction taskAction;
        private readonly ILogger systemLog;
        
        private CancellationTokenSource cancellationTokenSource;
        private Task serviceTask;

        public TaskBackgroundService(ITaskExecutor taskExecutor, ITaskAction taskAction, ILogger systemLog)
        {
            this.taskExecutor = taskExecutor ?? throw new ArgumentNullException(nameof(taskExecutor));
            this.taskAction = taskAction ?? throw new ArgumentNullException(nameof(taskAction));
            this.systemLog = systemLog ?? throw new ArgumentNullException(nameof(systemLog));
        }
     
        /// <summary>
        /// Works as both the pause between passes and the stop check. It waits up to 100 ms on the
        /// token's handle and returns true as soon as cancellation is signalled.
        /// </summary>
        private static bool StopRequested(CancellationToken token)
        {
            try
            {
                return token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(100));
            }
            catch (OperationCanceledException)
            {
                // stop service
                return true;   
            }
        }
        
        private async Task RunProcess(CancellationToken cancellationToken)
        {
            // Cancellation is checked only here. A pass already inside the executor runs until it
            // returns or gives up on the token.
            while (!StopRequested(cancellationToken))
            {
                try
                {
                    var execute = await taskExecutor.OnExecute(taskAction, cancellationToken);
                    // A false answer skips this pass, so neither Execute nor OnExecuteCompleted
                    // runs.
                    if (!execute)
                        continue;
                    
                    var success = await taskExecutor.Execute(taskAction, cancellationToken);
                    if (!success)
                        continue;

                    await taskExecutor.OnExecuteCompleted(taskAction, cancellationToken);
                }
                catch (OperationCanceledException)
                { 
                    // the loop condition decides whether to stop
                } 
            }
        }
        
        public bool IsRunning => serviceTask != null && !serviceTask.IsCompleted;
        
        public DateTime? StartTime { get; private set; }
        
        public DateTime? StopTime { get; private set; }
        
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // A second start while the fields are set is logged and ignored rather than creating a
            // second loop.
            if (serviceTask != null || cancellationTokenSource != null)
            {
                systemLog.Debug("Start request for background service {Service} ignored: Service is already running", taskAction.GetType().Name);
                return Task.CompletedTask;
            }
            
            lock (this)
            {
                systemLog.Debug("Starting background service {Service}", taskAction.GetType().Name);

                cancellationTokenSource = new CancellationTokenSource();
                // The caller's token only affects scheduling of Task.Run. The loop itself watches
                // the service's own source, which StopAsync cancels.
                serviceTask = Task.Run(() => RunProcess(cancellationTokenSource.Token), cancellationToken);
                // StartTime and StopTime use local time, and a start clears the previous StopTime.
                StartTime = DateTime.Now;
                StopTime = null;

                systemLog.Debug("Started background service {Service}", taskAction.GetType().Name);
            }
            
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (serviceTask == null || cancellationTokenSource == null)
            {
                systemLog.Debug("Stop request for background service {Service} ignored: Service is already stopped", taskAction.GetType().Name);
                return Task.CompletedTask;
            }

            lock (this)
            {
                systemLog.Debug("Stopping background service {Service}", taskAction.GetType().Name);

                cancellationTokenSource.Cancel();

                // Blocks until the current pass finishes, so StopAsync returns an already
                // completed task and ignores the caller's token. WaitAny does not throw for a loop
                // that ended faulted, so the fields are still cleared below.
                Task.WaitAny(serviceTask);

                // Both are disposed only after the loop has finished, so the loop never waits on a
                // disposed handle.
                serviceTask.Dispose();
                cancellationTokenSource.Dispose();
                StopTime = DateTime.Now;
                serviceTask = null;
                cancellationTokenSource = null;

                systemLog.Debug("Stopped background service {Service}", taskAction.GetType().Name);
            }
            
            return Task.CompletedTask;
        }
    }
}
