using Autofac;

using FolderMonitor.Tasks.Configuration;
using FolderMonitor.Tasks.Intake;
using FolderMonitor.Tasks.Retrieval;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;


namespace FolderMonitor.Tasks
{
    /// <summary>
    /// Defines an <see cref="Autofac.Module"/> that registers common task support objects.
    /// </summary>
    public class TasksModule : Module
    {
        /// <summary>
        /// Called when an attached module is being configured.
        /// </summary>
        /// <param name="builder">The <see cref="ContainerBuilder"/> being configured.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // NOTE: Specifying an unlimited size can leave you vulnerable to various problems in case
            // the memory cache grows without bounds and is not compacted regularly.

            builder.Register(ctx => new MemoryCache(new MemoryCacheOptions
                {
                    SizeLimit = 1000000,
                    CompactionPercentage = 0.75
                }))
                .As<IMemoryCache>()
                .SingleInstance();
            // The cache registered above sets SizeLimit, so every entry added to it must specify a
            // Size or MemoryCache throws. When the limit is exceeded, compaction removes 75% of
            // the cached size.
            builder.RegisterType<TaskExecutorFactory>().As<ITaskExecutorFactory>().SingleInstance();
            // Executors are per dependency, so each one, including each periodic decorator, keeps
            // its own LastExecution. Sharing one would put all tasks on one schedule.
            builder.RegisterType<TaskExecutor>().As<ITaskExecutor>().InstancePerDependency();
            builder.RegisterType<PeriodicTaskExecutor>().As<IPeriodicTaskExecutor>().InstancePerDependency();
            // Task objects are single instances, so any state they keep in fields lasts for the
            // life of the container.
            builder.RegisterType<ProcessIntakeTask>().As<IProcessIntakeTask>().SingleInstance();
            builder.RegisterType<JobArchiveRetryTask>().As<IJobArchiveRetryTask>().SingleInstance();
            builder.RegisterType<UserQueueUpdateTask>().As<IUserQueueUpdateTask>().SingleInstance();
            builder.RegisterType<RetrievalTask>().As<IRetrievalTask>().SingleInstance();
        }
    }
}
