/*
 * Builds Serilog loggers for three scopes: the system-wide log, one log per monitored queue
 * folder, and one log per intake job. Each starts from CreateConfiguration, which adds context
 * enrichers and takes its minimum level for the source from LoggingSettings. An asynchronous file
 * sink is then added at a path chosen for the scope, plus debug output while a debugger is
 * attached. Queue log paths come from the MonitorSettings repository, which is read again on every
 * call.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Intake.Models;
using FolderMonitor.Platform;
using FolderMonitor.Retrieval.Models;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;

namespace FolderMonitor.Logging
{
	public class LogFactory : ILogFactory
	{
		private readonly IComponentContext context;
		private readonly Data.IRepository<MonitorSettings> monitorRepository;
		private readonly LoggingSettings loggingSettings;

		public LogFactory(IComponentContext context, Data.IRepository<MonitorSettings> monitorRepository, LoggingSettings loggingSettings)
		{
			this.context = context ?? throw new ArgumentNullException(nameof(context));
			this.monitorRepository = monitorRepository ?? throw new ArgumentNullException(nameof(monitorRepository));
			this.loggingSettings = loggingSettings ?? throw new ArgumentNullException(nameof(loggingSettings));
		}

		/// <summary>
		/// Sources whose names start with "Microsoft" are held to Warning, whatever level is set
		/// for the source.
		/// </summary>
		private LoggerConfiguration CreateConfiguration(LogEventSource source)
		{
			return new LoggerConfiguration()
				.Enrich.FromLogContext()
				.Enrich.WithAssemblyName()
				.Enrich.WithAssemblyVersion()
				.Enrich.WithMachineName()
				.Enrich.WithProcessName()
				.Enrich.WithUserName()
				.MinimumLevel.Is(loggingSettings.SourceLevelOrDefault(source))
				.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning);
		}

		public ILogger CreateSystem()
		{
			// The environment is resolved from the container when the logger is created, not
			// injected through the constructor.
			var environment = context.Resolve<ILocalEnvironment>();
			var logPath = Path.Combine(environment.LogPath, loggingSettings.LogFileName);

			// 10485760 bytes is 10 MiB. The file rolls daily and also on reaching that size, and
			// 90 files are kept. Shared mode lets other processes write to the same file.
			var configuration = CreateConfiguration(LogEventSource.System)
				.WriteTo.Async(sinkConfig => sinkConfig.File(logPath, retainedFileCountLimit: 90, rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 10485760, shared: true, rollOnFileSizeLimit: true));

			if (System.Diagnostics.Debugger.IsAttached)
				configuration.WriteTo.Debug();

			return configuration.CreateLogger();
		}

		public ILogger CreateQueue(MonitoredFolder folder)
		{
			if (folder == null)
				throw new ArgumentNullException(nameof(folder));

			// A new MonitorSettings is passed to Read as the value to use when nothing is stored.
			var settings = monitorRepository.Read(new MonitorSettings());
			string logPath = null;

			// A retrieval folder logs under its first override path when that path is not blank,
			// and otherwise under the retrieval root. Any other folder logs under the intake root.
			// With override "D:\Out", the path is "D:\Out" combined with LogFilePath, and
			// FolderName is left out.
			if (folder is RetrievalFolder retrievalFolder)
			{
				var retrievalPath = retrievalFolder.OverrideRetrievalPath?.FirstOrDefault();
				logPath = string.IsNullOrWhiteSpace(retrievalPath)
					? Path.Combine(settings.RetrievalRootPath, folder.FolderName, folder.LogFilePath)
					: Path.Combine(retrievalPath, folder.LogFilePath);
			}
			else
			{
				logPath = Path.Combine(settings.RootPath, folder.FolderName, folder.LogFilePath);
			}

			var configuration = CreateConfiguration(LogEventSource.Queue)
				.WriteTo.Async(sinkConfig => sinkConfig.File(logPath, retainedFileCountLimit: 90, rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 10485760, shared: true, rollOnFileSizeLimit: true));

			if (System.Diagnostics.Debugger.IsAttached)
				configuration.WriteTo.Debug();

			return configuration.CreateLogger();
		}

		public ILogger CreateJob(IntakeFileJob job)
		{
			if (job == null)
				throw new ArgumentNullException(nameof(job));

			// Job logs are not shared, are capped at 1 GiB (1024 × 1024 × 1024 bytes) and keep 31
			// files. No rolling interval is set here.
			var configuration = CreateConfiguration(LogEventSource.Job)
				.WriteTo.Async(sinkConfig => sinkConfig.File(
					job.AbsoluteLogFilePath,
					fileSizeLimitBytes: 1024 * 1024 * 1024,
					retainedFileCountLimit: 31,
					shared: false));

			if (System.Diagnostics.Debugger.IsAttached)
				configuration.WriteTo.Debug();

			return configuration.CreateLogger();
		}

		public ILogger CreateQueue(RetrievalFolder folder, int? pathIndex = null)
		{
			if (folder == null)
				throw new ArgumentNullException(nameof(folder));

			// A pathIndex is only allowed when the folder has at least one override path.
			if (pathIndex != null && (folder.OverrideRetrievalPath == null || !folder.OverrideRetrievalPath.Any()))
				throw new ArgumentException(nameof(pathIndex));

			var settings = monitorRepository.Read(new MonitorSettings());
			// Without an index, the retrieval root is used even when override paths exist, unlike
			// CreateQueue(MonitoredFolder), which takes the first override.
			var logPath = pathIndex == null
				? Path.Combine(settings.RetrievalRootPath, folder.FolderName, folder.LogFilePath)
				: Path.Combine(folder.OverrideRetrievalPath[pathIndex.Value], folder.LogFilePath);

			var configuration = CreateConfiguration(LogEventSource.Queue)
				.WriteTo.Async(sinkConfig => sinkConfig.File(logPath, retainedFileCountLimit: 90, rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 10485760, shared: true, rollOnFileSizeLimit: true));

			if (System.Diagnostics.Debugger.IsAttached)
				configuration.WriteTo.Debug();

			return configuration.CreateLogger();
		}
	}
}
