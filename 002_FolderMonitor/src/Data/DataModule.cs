/*
 * Registers the data protection transform and the reflection-based protected data filter with
 * Autofac, each as one shared instance for the life of the container.
 */
using Autofac;
using FolderMonitor.Data.Protection;
using FolderMonitor.Platform;

namespace FolderMonitor.Data
{
    /// <summary>
    /// Registers data access dependencies.
    /// </summary>
    public class DataModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DataProtectionTransform>()
                .As<IDataProtectionTransform>()
                .SingleInstance();

            builder.RegisterType<ReflectionProtectedDataFilter>()
                .As<IProtectedDataFilter>()
                .SingleInstance();
        }
    }
}
