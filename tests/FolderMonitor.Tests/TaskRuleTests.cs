/*
 * Checks the timing rules of the periodic executor and the restart behavior of the background
 * service that drives a task. Both tests use the processing container from the shared base class.
 * The second test supplies an executor whose first step throws, to show that a failed loop still
 * lets the service stop and start again.
 */
using Autofac;
using FolderMonitor.Services;
using FolderMonitor.Tasks;
using FolderMonitor.Tasks.Intake;
using Xunit;

namespace FolderMonitor.Tests;

/// <summary>The schedule that the periodic executor keeps for each task.</summary>
public sealed class TaskRuleTests : ProcessingTestBase
{
    [Fact]
    public async Task PeriodicExecutorRunsAtOnceThenWaitsForTheIntervalAfterCompletion()
    {
        // The interval is set on this resolved instance, and the last assertion checks a second
        // resolved executor.
        var executor = container.Resolve<IPeriodicTaskExecutor>();
        var task = container.Resolve<IJobArchiveRetryTask>();
        executor.ExecutionInterval = TimeSpan.FromHours(1);

        // The first call runs at once. After completion is reported, a call within the hour is
        // refused.
        Assert.True(await executor.OnExecute(task, CancellationToken.None));
        await executor.OnExecuteCompleted(task, CancellationToken.None);
        Assert.False(await executor.OnExecute(task, CancellationToken.None));

        // With a zero interval, the task is due again straight away.
        executor.ExecutionInterval = TimeSpan.Zero;
        Assert.True(await executor.OnExecute(task, CancellationToken.None));
        Assert.True(await container.Resolve<IPeriodicTaskExecutor>().OnExecute(task, CancellationToken.None));
    }

    [Fact]
    public async Task BackgroundServiceStopsAfterItsLoopFailedAndStartsAgain()
    {
        var executor = new FailingExecutor();
        // Logger.None discards the service's log output.
        var service = new TaskBackgroundService(executor, container.Resolve<IJobArchiveRetryTask>(), Serilog.Core.Logger.None);

        await service.StartAsync(CancellationToken.None);
        // Waits until the loop has reached the throwing step.
        await executor.Failed.Task;
        await service.StopAsync(CancellationToken.None);
        // A new completion source is needed because the first one is already completed.
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside TrySetResult
        // on the loop's thread.
        executor.Failed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        await service.StartAsync(CancellationToken.None);

        // The timeout turns a service that never restarts into a failure instead of a hang.
        await executor.Failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await service.StopAsync(CancellationToken.None);
    }

    /// <summary>An executor whose first step fails, as a step does when its disk or service is gone.</summary>
    private sealed class FailingExecutor : ITaskExecutor
    {
        public TaskCompletionSource Failed { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<bool> OnExecute(ITaskAction task, CancellationToken cancellationToken)
        {
            // Signals before throwing, so the test knows the loop got this far.
            Failed.TrySetResult();
            throw new IOException("The folder is not available.");
        }

        public Task<bool> Execute(ITaskAction task, CancellationToken cancellationToken) => Task.FromResult(true);

        public Task OnExecuteCompleted(ITaskAction task, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
