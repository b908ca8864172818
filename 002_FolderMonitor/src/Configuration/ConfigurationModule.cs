/*
 * Registers a JSON file repository for each of the three persisted settings types, each bound to a
 * file name from ConfigurationConstants.ConfigurationFiles, and wraps each in decorators. Autofac
 * applies decorators in registration order, so the last one registered is outermost.
 */
using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;

namespace FolderMonitor.Configuration;

/// <summary>Configuration module registered by Autofac.</summary>
public class ConfigurationModule : Module
{
    protected override void Load(
            ContainerBuilder builder)
    {
        // The file name is read while Load runs, so ConfigurationFiles.Initialize must already
        // have been called.
        _ = builder.RegisterType<JsonFileRepository<MonitorSettings>>()
            .WithParameter("fileName", ConfigurationConstants.ConfigurationFiles.Monitor)
            .As<IRepository<MonitorSettings>>();

        builder.RegisterDecorator<CachingRepository<MonitorSettings>, IRepository<MonitorSettings>>();

        _ = builder.RegisterType<JsonFileRepository<UserSettings>>()
            .WithParameter("fileName", ConfigurationConstants.ConfigurationFiles.User)
            .As<IRepository<UserSettings>>();

        // For user settings, calls pass through caching first, then protection, then the JSON
        // file. Swapping this line with the next would put protection outside the cache.
        builder.RegisterDecorator<ProtectedDataRepository<UserSettings>, IRepository<UserSettings>>();

        builder.RegisterDecorator<CachingRepository<UserSettings>, IRepository<UserSettings>>();

        _ = builder.RegisterType<JsonFileRepository<UserQueues>>()
            .WithParameter("fileName", ConfigurationConstants.ConfigurationFiles.Queues)
            .As<IRepository<UserQueues>>();

        builder.RegisterDecorator<CachingRepository<UserQueues>, IRepository<UserQueues>>();
    }
}
