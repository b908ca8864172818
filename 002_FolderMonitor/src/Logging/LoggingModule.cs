/*
 * Registers logging with Autofac, each as a single instance: the settings, LogFactory, the system
 * Serilog logger built from it, a Microsoft.Extensions.Logging factory over that logger, and both
 * log file accessors.
 */
using Autofac;
using FolderMonitor.Logging;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace FolderMonitor.Logging
{
	public class LoggingModule : Module
	{
		public bool RunAsService { get; set; }
		public LoggingSettings Logging { get; set; }

		protected override void Load(ContainerBuilder builder)
		{
			// When no settings are supplied, the defaults from LoggingSettings apply.
			var logging = Logging ?? new LoggingSettings();

			builder.RegisterInstance(logging)
				.AsSelf()
				.SingleInstance();

			builder
				.RegisterType<LogFactory>()
				.As<ILogFactory>()
				.SingleInstance();

			builder
				.Register(ctx => ctx.Resolve<ILogFactory>().CreateSystem())
				.As<Serilog.ILogger>()
				.SingleInstance();

			// Output from the framework's ILoggerFactory goes to the same single system logger.
			builder
				.Register(ctx => new SerilogLoggerFactory(ctx.Resolve<Serilog.ILogger>()))
				.As<ILoggerFactory>()
				.SingleInstance();

			builder
				.RegisterType<SystemLogFileAccessor>()
				.As<ISystemLogFileAccessor>()
				.SingleInstance();

			builder
				.RegisterType<QueueLogFileAccessor>()
				.As<IQueueLogFileAccessor>()
				.SingleInstance();
		}
	}
}
