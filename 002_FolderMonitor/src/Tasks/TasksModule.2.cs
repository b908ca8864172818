/*
 * Registers the task executors and task actions with Autofac. Executors are created anew on each
 * resolution, while the factory and each task action are shared single instances.
 */
using Autofac;
using FolderMonitor.Tasks.Configuration;
using FolderMonitor.Tasks.Intake;

namespace FolderMonitor.Tasks
{
    public class TasksModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            _ = builder.RegisterType<TaskExecutorFactory>()
                .As<ITaskExecutorFactory>()
                .SingleInstance();
            _ = builder.RegisterType<TaskExecutor>()
                .As<ITaskExecutor>()
                .InstancePerDependency();
            // Registered per dependency because each periodic executor keeps its own LastExecution
            // and ExecutionInterval. A single shared instance would make every task share one
            // schedule.
            _ = builder.RegisterType<PeriodicTaskExecutor>()
                .As<IPeriodicTaskExecutor>()
                .InstancePerDependency();

            _ = builder.RegisterType<ProcessIntakeTask>()
                .As<IProcessIntakeTask>()
                .SingleInstance();
            _ = builder.RegisterType<JobArchiveRetryTask>()
                .As<IJobArchiveRetryTask>()
                .SingleInstance();
            _ = builder.RegisterType<UserQueueUpdateTask>()
                .As<IUserQueueUpdateTask>()
                .SingleInstance();
            _ = builder.RegisterType<Retrieval.RetrievalTask>()
                .As<Retrieval.IRetrievalTask>()
                .SingleInstance();
        }
    }
}
