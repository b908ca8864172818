/*
 * Holds the system log file name and the minimum level for each source. SourceLevelOrDefault falls
 * back to Debug for Default and Information for the other sources when the dictionary has no
 * entry.
 */
using Serilog.Events;
using System;
using System.Collections.Generic;

namespace FolderMonitor.Logging
{
	public class LoggingSettings
	{
		/// <summary>
		/// The daily rolling file sink inserts the period into this name before the extension.
		/// </summary>
		public string LogFileName { get; set; } = "log-.txt";
		public Dictionary<LogEventSource, LogEventLevel> LogLevel { get; set; } = new Dictionary<LogEventSource, LogEventLevel>
		{
			{ LogEventSource.Default, LogEventLevel.Debug },
			{ LogEventSource.System, LogEventLevel.Information },
			{ LogEventSource.Queue, LogEventLevel.Information },
			{ LogEventSource.Job, LogEventLevel.Information }
		};

		public LogEventLevel SourceLevelOrDefault(LogEventSource source)
		{
			// A null dictionary is replaced with an empty one and stored, so every source falls
			// back to its built-in level.
			var configured = LogLevel ?? (LogLevel = new Dictionary<LogEventSource, LogEventLevel>());

			switch (source)
			{
				case LogEventSource.Default:
					return configured.TryGetValue(source, out var defaultLevel) ? defaultLevel : LogEventLevel.Debug;

				case LogEventSource.System:
					return configured.TryGetValue(source, out var systemLevel) ? systemLevel : LogEventLevel.Information;

				case LogEventSource.Queue:
					return configured.TryGetValue(source, out var queueLevel) ? queueLevel : LogEventLevel.Information;

				case LogEventSource.Job:
					return configured.TryGetValue(source, out var jobLevel) ? jobLevel : LogEventLevel.Information;

				// Enum values outside the four handled sources throw.
				default:
					throw new ArgumentOutOfRangeException(nameof(source), source, null);
			}
		}
	}
}
