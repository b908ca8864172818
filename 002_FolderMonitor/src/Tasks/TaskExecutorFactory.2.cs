/*
 * Builds executors from the Autofac container. With no interval it returns a plain ITaskExecutor;
 * otherwise it wraps that executor in a periodic one that uses the given interval.
 */
using Autofac;
using System;

namespace FolderMonitor.Tasks
{
  public class TaskExecutorFactory : ITaskExecutorFactory
  {
    private readonly IComponentContext context;

    public TaskExecutorFactory(IComponentContext context)
    {
      this.context = context
        ?? throw new ArgumentNullException(nameof(context));
    }

    public ITaskExecutor Create(TimeSpan? executionInterval = null)
    {
      ITaskExecutor executor = this.context.Resolve<ITaskExecutor>();
      if (executionInterval == null)
        return executor;

      // The TypedParameter makes Autofac use the plain executor as the periodic executor's
      // ITaskExecutor constructor argument.
      executor = this.context.Resolve<IPeriodicTaskExecutor>(
        new TypedParameter(typeof(ITaskExecutor), executor));

      ((IPeriodicTaskExecutor)executor).ExecutionInterval
        = executionInterval.Value;

      return executor;
    }
  }
}
