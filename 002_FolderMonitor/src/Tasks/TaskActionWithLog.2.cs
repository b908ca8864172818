/*
 * Abstract base for task actions: it demands a non-null Serilog logger at construction, exposes it
 * to subclasses and leaves Execute to them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace FolderMonitor.Tasks
{
    public abstract class TaskActionWithLog : ITaskAction
    {
        protected TaskActionWithLog(ILogger systemLog)
        {
            this.SystemLog = systemLog
                ?? throw new ArgumentNullException(nameof(systemLog));
        }

        public abstract Task Execute(CancellationToken cancellationToken);

        protected ILogger SystemLog { get; }
    }
}
