namespace FolderMonitor.Services;

/// <summary>
/// Defines a host for the processing service.
/// </summary>
public interface IProcessingServiceHost : IDisposable
{
   /// <summary>
   /// Launches a configured processing service.
   /// </summary>
   /// <returns><see langword="true" /> if service started; otherwise, <see langword="false" />.</returns>
   bool Start();
   
   /// <summary>
   /// Halts a running processing service.
   /// </summary>
   /// <returns><see langword="true" /> if service halted; otherwise, <see langword="false" />.</returns>
   bool Stop();
}

/// <summary>
/// Implementation of the <see cref="IProcessingServiceHost"/>.
/// </summary>
internal class ProcessingServiceHost : IProcessingServiceHost
{
   private readonly IProcessingService processingService;

   /// <summary>
   /// Initializes a new instance of the <see cref="ProcessingServiceHost"/>.
   /// </summary>
   /// <param name="processingService">Processing engine.</param>
   public ProcessingServiceHost(IProcessingService processingService)
   {
      this.processingService = processingService ?? throw new ArgumentNullException(nameof(processingService));
      CancellationTokenSource = new CancellationTokenSource();
   }

   private CancellationTokenSource CancellationTokenSource { get; }

   private CancellationToken CancellationToken => CancellationTokenSource.Token;
   
   private Task ProcessingThread { get; set; }

   /// <inheritdoc cref="IProcessingServiceHost.Start()" />
   public bool Start()
   {
      // A non-null task means Process is already running; a second start is refused so only one
      // processing loop ever runs.
      if (ProcessingThread is not null)
         return false;

      Console.WriteLine("Starting service...");

      // Process runs synchronously until its first await, so this call returns once the loop
      // starts waiting and Start does not block.
      ProcessingThread = processingService.Process(CancellationToken);
      return true;
   }

   /// <inheritdoc cref="IProcessingServiceHost.Stop()" />
   public bool Stop()
   {
      if (ProcessingThread is not Task thread)
         return false;
      // Clearing the task first means a repeated Stop returns false instead of waiting again.
      ProcessingThread = null;

      Console.WriteLine("Stopping service...");
         
      // The loop is cancelled, then waited for; WaitAny returns once it has ended, whether it
      // ran to completion, faulted or was cancelled, so the task can be disposed below.
      CancellationTokenSource.Cancel();
      try
      {
         Task.WaitAny(thread);
      }
      catch (OperationCanceledException)
      {
      }
      finally
      {
         // Task.Dispose throws if the task has not completed.
         thread.Dispose();
      }
         
      return true;
   }

   /// <inheritdoc cref="IDisposable.Dispose()" />
   public void Dispose()
   {
      CancellationTokenSource?.Dispose();
      ProcessingThread?.Dispose();
   }
}
