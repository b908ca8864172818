/*
 * Starts the program: builds configuration, binds it to Settings, sets up the configuration file
 * constants, builds a Kestrel web host, and hands both host and settings to ServiceManager.
 */
#region Using Directives


using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

using FolderMonitor.Administration;
using FolderMonitor.Configuration;
using FolderMonitor.Services;

#endregion

namespace FolderMonitor
{
    public static class Program
    {
        #region Public Methods
        //Main entry point...
        public static void Main(string[] args)
        {
            // Configure ...
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables("ASPNETCORE_")
                .AddEnvironmentVariables("NSFM_")
                .AddCommandLine(args)
                .Build();

            // Later sources override earlier ones, so command-line values beat NSFM_ and
            // ASPNETCORE_ variables (with the prefix removed), which beat appsettings.json.
            Settings settings = configuration.Get<Settings>();
            ConfigurationConstants.ConfigurationFiles.Initialize(configuration);

            // Content root and URLs come from Settings, so a service run uses the executable's
            // directory.
            IWebHost host = new WebHostBuilder()
                .UseConfiguration(configuration)
                .UseKestrel()
                .UseContentRoot(settings.ContentRoot)
                .UseUrls(settings.Hosting.GetUrls())
                .UseStartup<Startup>()
                .Build();

            ServiceManager.Run(host, settings);
        }
        #endregion
    }
}
