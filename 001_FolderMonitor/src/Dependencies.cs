/*
 * Builds an Autofac container from the framework's service registrations and a CoreModule
 * configured from the settings, and returns it as the app's IServiceProvider.
 */
#region Using Directives

using System;

using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;

using Microsoft.Extensions.DependencyInjection;

using FolderMonitor.Configuration;

#endregion

namespace FolderMonitor
{
    public static class Dependencies
    {
        public static IServiceProvider Configure(IServiceCollection services, Settings settings)
        {
            ContainerBuilder container = new ContainerBuilder();
            // The framework services are added before the module, so the module's registrations
            // come later and win where both register the same service.
            container.Populate(services);
            container.RegisterModule(new CoreModule
                {
                    Logging         = settings.Logging,
                    Workflow        = settings.Workflow,
                    RunAsService    = settings.RunAsService,
                    TestMode        = settings.TestMode
                });

            // The built container is itself a lifetime scope, so the cast below yields the root
            // scope.
            IComponentContext componentContext = container.Build();
            IServiceProvider serviceProvider = new AutofacServiceProvider(componentContext as ILifetimeScope);
            return serviceProvider;
        }
    }
}
