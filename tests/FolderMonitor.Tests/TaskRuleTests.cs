using Autofac;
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
        var executor = container.Resolve<IPeriodicTaskExecutor>();
        var task = container.Resolve<IJobArchiveRetryTask>();
        executor.ExecutionInterval = TimeSpan.FromHours(1);

        Assert.True(await executor.OnExecute(task, CancellationToken.None));
        await executor.OnExecuteCompleted(task, CancellationToken.None);
        Assert.False(await executor.OnExecute(task, CancellationToken.None));

        executor.ExecutionInterval = TimeSpan.Zero;
        Assert.True(await executor.OnExecute(task, CancellationToken.None));
        Assert.True(await container.Resolve<IPeriodicTaskExecutor>().OnExecute(task, CancellationToken.None));
    }
}
