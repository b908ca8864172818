/*
 * Registers the intake services with the Autofac container, each service as one shared instance
 * for the container's lifetime. The three file filters are registered as themselves and then
 * combined into one array. That array is what a request for IEnumerable<IFileFilter> receives.
 */
namespace FolderMonitor.Intake
{
    using System.Collections.Generic;
    using Autofac;
    using Filters;
    using Factory;
    using Signatures;

    /// <summary>
    /// Performs dependency injection for intake components
    /// </summary>
    public class IntakeModule : Module
    {
        /// <inheritdoc/>
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<FolderFileMonitor>()
                .As<IFolderFileMonitor>()
                .SingleInstance();

            builder.RegisterType<FolderStateManager>()
                .As<IFolderStateManager>()
                .SingleInstance();

            builder.RegisterType<JobIdentifierProvider>()
                .As<IJobIdentifierProvider>()
                .SingleInstance();

            builder.RegisterType<JobArchiver>()
                .As<IJobArchiver>()
                .SingleInstance();

            builder.RegisterType<JobIntakeProcessor>()
                .As<IJobIntakeProcessor>()
                .SingleInstance();

            builder.RegisterType<FileSignatureProvider>()
                .As<IFileSignatureProvider>()
                .SingleInstance();

            builder.RegisterType<IntakeFileJobFactory>()
                .As<IIntakeFileJobFactory>()
                .SingleInstance();

            // The value is matched by parameter name, so JsonJobManager receives "jobs.json" only
            // through a constructor parameter called fileName.
            builder.RegisterType<JsonJobManager>()
                .WithParameter("fileName", "jobs.json")
                .As<IJobManager>()
                .SingleInstance();

            builder.RegisterType<PendingArchiveFileFilter>()
                .AsSelf();

            builder.RegisterType<MaxSizeFileFilter>()
                .AsSelf();

            builder.RegisterType<ZeroByteFileFilter>()
                .AsSelf();

            // The filters keep this fixed order. Because this delegate has no SingleInstance, each
            // resolve builds a new array with new filter instances.
            builder.Register(ctx => new IFileFilter[]
                {
                    ctx.Resolve<PendingArchiveFileFilter>(),
                    ctx.Resolve<MaxSizeFileFilter>(),
                    ctx.Resolve<ZeroByteFileFilter>(),
                })
                .As<IEnumerable<IFileFilter>>();
        }
    }
}
