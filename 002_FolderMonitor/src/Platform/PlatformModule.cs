/*
 * Registers one LocalEnvironment per container as ILocalEnvironment; the lambda reads RunAsService
 * when first resolved, so set it before then.
 */
using Autofac;

namespace FolderMonitor.Platform
{
    public class PlatformModule : Module
    {
        public bool RunAsService { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            builder.Register<LocalEnvironment>(ctx => new LocalEnvironment(RunAsService))
                .As<ILocalEnvironment>()
                .SingleInstance();
        }
    }
}
