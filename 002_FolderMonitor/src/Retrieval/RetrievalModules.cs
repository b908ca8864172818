using Autofac;
using FolderMonitor.Intake.Filters;

namespace FolderMonitor.Retrieval
{
    /// <summary>
    /// Defines registration of services.
    /// </summary>
    public class RetrievalModules : Autofac.Module
    {
        /// <summary>
        /// Registers module components.
        /// </summary>
        /// <param name="builder">The container builder that receives the registrations.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // Singleton
            builder.RegisterType<RetrievalJobManager>()
                .WithParameter("fileName", "retrievalJobs.json")
                .As<IRetrievalJobManager>()
                .SingleInstance();

            // Local
            builder.RegisterType<PendingArchiveFileFilter>().AsSelf();
            // Filters are registered without a lifetime, so each resolve builds new instances.
            builder.RegisterType<MaxSizeFileFilter>().AsSelf();

            // Global.
            builder.Register<IFileFilter[]>(ctx => new IFileFilter[]
                {
                    ctx.Resolve<PendingArchiveFileFilter>(),
                    ctx.Resolve<MaxSizeFileFilter>(),
                })
                .As<IEnumerable<IFileFilter>>()
                .PreserveExistingDefaults();
        }
    }
}
