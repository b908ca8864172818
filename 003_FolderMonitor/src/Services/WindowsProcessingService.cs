using System.ServiceProcess;

namespace FolderMonitor.Services;

/// <summary>
/// Windows service that launches the processing service host.
/// </summary>
internal class WindowsProcessingService : ServiceBase
{
   private readonly IProcessingServiceHost serviceHost;

   /// <summary>
   /// Initializes a new instance of the <see cref="WindowsProcessingService"/> class.
   /// </summary>
   public WindowsProcessingService(IProcessingServiceHost serviceHost)
   {
      this.serviceHost = serviceHost ?? throw new ArgumentNullException(nameof(serviceHost));
      // This name must match the name the service is registered under with the service control
      // manager.
      ServiceName = "CIFolderMonProcess";
   }

   /// <summary>
   /// Starts the service process and the processing service host.
   /// </summary>
   /// <param name="args">Program arguments. None used.</param>
   protected override void OnStart(string[] args)
   {
      Console.WriteLine($"[{ServiceName}] Starting service.");
      // Start returns false if the host is already running, so base.OnStart is skipped and only a
      // message is logged.
      if (serviceHost.Start())
      {
         base.OnStart(args);
         Console.WriteLine($"[{ServiceName}] Service started.");
      }
      else
      {
         Console.WriteLine($"[{ServiceName}] Service start request received, but service is already running.");
      }
   }

   /// <summary>
   /// Stops the service process and the processing service host.
   /// </summary>
   protected override void OnStop()
   {
      Console.WriteLine($"[{ServiceName}] Stopping service.");
      if (serviceHost.Stop())
      {
         base.OnStop();
         Console.WriteLine($"[{ServiceName}] Service stopped.");
      }
      else
      {
         Console.WriteLine($"[{ServiceName}] Stop: Service is not running.");
      }
   }
   
   /// <summary>
   /// Dispose a running service.
   /// </summary>
   /// <param name="disposing">Disposing?</param>
   protected override void Dispose(bool disposing)
   {
      // The host is disposed even when disposing is false.
      serviceHost.Dispose();
      base.Dispose(disposing);
   }
}
