using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Tasks.Configuration;
using FolderMonitor.Tasks.Intake;
using FolderMonitor.Tasks.Retrieval;
using Serilog;

namespace FolderMonitor.Services;

/// <summary>
///     Defines methods, properties, and events for the processing service component.
/// </summary>
public interface IProcessingService
{
   /// <summary>
   /// Executes service operations until terminated.
   /// </summary>
   /// <param name="cancellationToken">A token that can be called externally to cancel the service operation.</param>
   /// <returns>An awaitable task.</returns>
   Task Process(CancellationToken cancellationToken);
}

/// <summary>
///     Implementation of the <see cref="IProcessingService" /> component.
/// </summary>
public class ProcessingService : IProcessingService
{
   private readonly IRepository<MonitorSettings> monitorRepository;
   
   private readonly ITaskBackgroundServiceFactory serviceFactory;
   private readonly ILogger log;
   private readonly ProcessingSettings processingSettings;

   /// <summary>
   /// Initializes a new instance of the <see cref="ProcessingService" /> class.
   /// </summary>
   public ProcessingService(
      IRepository<MonitorSettings> monitorRepository,
      ITaskBackgroundServiceFactory serviceFactory,
      ILogger log,
      ProcessingSettings processingSettings)
   {
      this.monitorRepository = monitorRepository ?? throw new ArgumentNullException(nameof(monitorRepository));
      this.serviceFactory = serviceFactory ?? throw new ArgumentNullException(nameof(serviceFactory));
      this.log = log ?? throw new ArgumentNullException(nameof(log));
      this.processingSettings = processingSettings ?? throw new ArgumentNullException(nameof(processingSettings));
   }

   /// <summary>
   /// Executes service operations.
   /// </summary>
   /// <param name="cancellationToken">A token that can be called to externally cancel the service operation.</param>
   /// <returns>An awaitable task.</returns>
   public async Task Process(CancellationToken cancellationToken)
   {
      while (cancellationToken.IsCancellationRequested == false)
      {
         //load monitor settings
         var monitorSettings = monitorRepository.Read(new MonitorSettings());
         // Tasks run only while monitoring is enabled; when it is off, the outer loop just polls
         // again every second.
         if (monitorSettings.Enabled)
         {
            // configs will always be processed
            var queueServiceInterval = processingSettings.UpdateInterval;
            log.Information("Starting Queue Update Task (Interval: {Interval}s)", queueServiceInterval.TotalSeconds);
            var userQueuesService = serviceFactory.Create<IUserQueueUpdateTask>(queueServiceInterval);
            await userQueuesService.StartAsync(cancellationToken);

            // The one-second pause lets the queue update task start before intake begins.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            var processServiceInterval = processingSettings.ProcessInterval;
            log.Information("Starting Process Intake Task (Interval: {Interval}s)", processServiceInterval.TotalSeconds);
            var processIntakeService = serviceFactory.Create<IProcessIntakeTask>(processServiceInterval);
            await processIntakeService.StartAsync(cancellationToken);
               
            var archiveServiceInterval = processingSettings.ArchiveInterval;
            log.Information("Starting Job Archive Task (Interval: {Interval}s)", archiveServiceInterval.TotalSeconds);
            var jobArchiveRetryService = serviceFactory.Create<IJobArchiveRetryTask>(archiveServiceInterval);
            await jobArchiveRetryService.StartAsync(cancellationToken);
            
            var retrievalServiceInterval = processingSettings.RetrievalInterval;
            log.Information("Starting Retrieval Task (Interval: {Interval}s)", retrievalServiceInterval.TotalSeconds);
            var retrievalJob = serviceFactory.Create<IRetrievalTask>(retrievalServiceInterval);
            await retrievalJob.StartAsync(cancellationToken);

            // Settings are re-read every second, so switching monitoring off stops all tasks
            // within about a second and the outer loop can start them again later.
            while (monitorSettings.Enabled && !cancellationToken.IsCancellationRequested)
            {
               // Cancellation ends the wait without throwing and the loop then exits, so the stop
               // calls below run both when monitoring is switched off and when the service stops.
               await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
               monitorSettings = monitorRepository.Read(new MonitorSettings());
            }
            // stop the services
            
            log.Information("Stopping Job Archive Task");
            // Stop calls pass CancellationToken.None so each task can shut down fully even though
            // the service token may already be cancelled.
            await jobArchiveRetryService.StopAsync(CancellationToken.None);
            
            log.Information("Stopping Process Intake Task");
            await processIntakeService.StopAsync(CancellationToken.None);

            log.Information("Stopping Queue Update Task");
            await userQueuesService.StopAsync(CancellationToken.None);

            log.Information("Stopping Archive Task");
            await jobArchiveRetryService.StopAsync(CancellationToken.None);

            log.Information("Stopping Retrieval Task");
            await retrievalJob.StopAsync(CancellationToken.None);
         }
         
         // Cancellation makes this delay throw OperationCanceledException, which ends Process with
         // a cancelled task rather than a normal return.
         await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
      }
   }
}
