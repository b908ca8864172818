/*
 * Registers the settings, the service factory and the background service with Autofac. Settings
 * come from Processing or from new defaults.
 */
using Autofac;

namespace FolderMonitor.Services
{
    public class ServicesModule : Module
    {
        public ProcessingSettings Processing { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterInstance(Processing ?? new ProcessingSettings()).AsSelf().SingleInstance();
            builder.RegisterType<TaskBackgroundServiceFactory>().As<ITaskBackgroundServiceFactory>().SingleInstance();
            // Per-dependency, so each resolve through the factory gets its own service with its
            // own loop and cancellation source.
            builder.RegisterType<TaskBackgroundService>().As<ITaskBackgroundService>().InstancePerDependency();
        }
    }
}
