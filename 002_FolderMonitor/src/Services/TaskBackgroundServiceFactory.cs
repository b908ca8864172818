/*
 * Builds a background service for a given task action type by resolving the action from Autofac
 * and pairing it with a new executor.
 */
using System;
using Autofac;
using FolderMonitor.Tasks;

namespace FolderMonitor.Services
{
    public class TaskBackgroundServiceFactory : ITaskBackgroundServiceFactory
    {
        private readonly IComponentContext context;
        private readonly ITaskExecutorFactory executorFactory;

        public TaskBackgroundServiceFactory(IComponentContext context, ITaskExecutorFactory executorFactory)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.executorFactory = executorFactory ?? throw new ArgumentNullException(nameof(executorFactory));
        }

        /// <summary>
        /// A null interval is passed unchanged to the executor factory.
        /// </summary>
        public ITaskBackgroundService Create<TTaskAction>(TimeSpan? executionInterval = null) where TTaskAction : ITaskAction
        {
            var action = context.Resolve<TTaskAction>();
            var executor = executorFactory.Create(executionInterval);

            // The typed parameters replace the executor and action constructor arguments. The
            // logger still comes from the container.
            return context.Resolve<ITaskBackgroundService>(new TypedParameter(typeof(ITaskExecutor), executor), new TypedParameter(typeof(ITaskAction), action));
        } 
    }
}
