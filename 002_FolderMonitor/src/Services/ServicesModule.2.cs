/*
 * Registers the processing settings, one shared background service factory and a new
 * TaskBackgroundService for each resolve.
 */
using Autofac;
using Autofac.Features.Variance;

namespace FolderMonitor.Services
{
    /// <summary>
    /// Defines registration of services.
    /// </summary>
    public class ServicesModule : Module
    {
        public ProcessingSettings? Processing { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            // Default settings are used when none are assigned. The instance is captured while
            // Load runs.
            builder.RegisterInstance(Processing ?? new ProcessingSettings())
                .AsSelf()
                .SingleInstance();

            builder.RegisterType<TaskBackgroundServiceFactory>()
                .As<ITaskBackgroundServiceFactory>()
                .SingleInstance();

            // Each factory Create call gets its own service with its own executor and action.
            builder.RegisterType<TaskBackgroundService>()
                .As<ITaskBackgroundService>()
                .InstancePerDependency();
        }
    }
}
