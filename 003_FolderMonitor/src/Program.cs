using Autofac;
using FolderMonitor.Configuration;
using FolderMonitor.Services;
using Microsoft.Extensions.Configuration;

namespace FolderMonitor;

/// <summary>
/// Program entry point and startup.
/// </summary>
public static class Program
{
   /// <summary>
   /// Processing service entry point for both service and console mode operations.
   /// </summary>
   /// <param name="args">Process arguments.</param>
   public static void Main(string[] args)
   {
      // Later sources override earlier ones, so command-line arguments beat NSFM_-prefixed
      // environment variables, which beat appsettings.json.
      var configuration = new ConfigurationBuilder()
         .AddJsonFile("appsettings.json")
         .AddEnvironmentVariables("NSFM_")
         .AddCommandLine(args)
         .Build();
      var settings = configuration.Get<Settings>();
      ConfigurationConstants.ConfigurationFiles.Initialize(configuration);
      // Disposing the container at the end of Main also disposes the resolved host and its
      // cancellation source.
      using var scope = Dependencies.Configure(settings);
      // host for the processing service
      var serviceHost = scope.Resolve<IProcessingServiceHost>();

      ServiceManager.Run(serviceHost, settings);
   }
}
