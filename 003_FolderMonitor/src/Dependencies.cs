using Autofac;
using FolderMonitor.Services;
using System;

namespace FolderMonitor;

/// <summary>
/// Manages the Autofac container and dependency registration.
/// </summary>
public static class Dependencies
{
    /// <summary>
    ///     Prepares an Autofac container for dependency injection.
    /// </summary>
    /// <param name="settings">Application settings that should be used to configure dependencies.</param>
    /// <returns>An initialized Autofac container.</returns>
    public static IContainer Configure(Settings settings)
    {
        // Settings feed the core module registrations below, so a null here would fail later with
        // a less clear error; rejecting it up front keeps the failure at the call site.
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        var builder = new ContainerBuilder();

        // Register core settings.
        builder.RegisterModule(new CoreModule
            { Logging = settings.Logging, Processing = settings.Processing, Workflow = settings.Workflow, RunAsService = settings.RunAsService, TestMode = settings.TestMode});

        // Single instances matter: the host owns one cancellation source and one running task, so
        // a second resolve must return the same host and service.
        builder.RegisterType<ProcessingServiceHost>()
            .As<IProcessingServiceHost>()
            .SingleInstance();
        builder.RegisterType<ProcessingService>()
            .As<IProcessingService>()
            .SingleInstance();
        
        return builder.Build();
    }
}
