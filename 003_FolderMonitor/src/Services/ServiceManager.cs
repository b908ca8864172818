using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace FolderMonitor.Services;

/// <summary>
/// Custom application service manager
/// </summary>
public static class ServiceManager
{
   /// <summary>
   /// Runs the processing host either as a Windows service or in console mode.
   /// </summary>
   /// <param name="serviceHost">Host for the processing service.</param>
   /// <param name="settings">Program settings.</param>
   public static void Run(IProcessingServiceHost serviceHost, Settings settings)
   {
      // RunAsService is true only on Windows, with no debugger attached and console mode off.
      if (settings.RunAsService)
      {
         using var service = new WindowsProcessingService(serviceHost);
         ServiceBase.Run(service);
         return;
      }
         
      // Console mode requires capture of process exit for Docker container operation
      var shutdownEvent = new ManualResetEventSlim(false);

      // Container shutdown signals arrive as process exit rather than Ctrl+C, so both events
      // release the wait.
      AppDomain.CurrentDomain.ProcessExit += (_, _) =>
      {
         shutdownEvent.Set();
      };
      // Since .NET 10 the runtime no longer raises ProcessExit on SIGTERM, so that signal is taken
      // here too and its default termination cancelled until Stop has run.
      using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
      {
         shutdownEvent.Set();
         context.Cancel = true;
      });
         
      Console.CancelKeyPress += (_, eventArgs) =>
      {
         shutdownEvent.Set();
         // Cancelling the default Ctrl+C handling keeps the process alive until Stop has run.
         eventArgs.Cancel = true;
      };

      serviceHost.Start();
      shutdownEvent.Wait();
      serviceHost.Stop();
   }
}
