using Autofac;
using FolderMonitor.Tasks;

namespace FolderMonitor.Services
{
    /// <summary>
    /// A factory for creating a monitor background service.
    /// </summary>
    public class TaskBackgroundServiceFactory : ITaskBackgroundServiceFactory
    {
        private readonly IComponentContext context;
        private readonly ITaskExecutorFactory executorFactory;

        /// <summary>
        /// Both dependencies are required; null throws.
        /// </summary>
        public TaskBackgroundServiceFactory(IComponentContext context, ITaskExecutorFactory executorFactory)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.executorFactory = executorFactory ?? throw new ArgumentNullException(nameof(executorFactory));
        }

        /// <summary>
        /// Create a background service that will continuously run a TTaskAction.
        /// </summary>
        /// <typeparam name="TTaskAction">Returns a background service bound to a TTaskAction.</typeparam>
        /// <param name="executionInterval">Optional. Defines the interval that a TTaskAction will execute.</param>
        /// <returns>A ITaskBackgroundService.</returns>
        public ITaskBackgroundService Create<TTaskAction>(TimeSpan? executionInterval = null)
            where TTaskAction : ITaskAction
        {
            // A new action is resolved for each call, so services created from the same
            // TTaskAction do not share one.
            var taskAction = context.Resolve<TTaskAction>();
            // With a null interval the executor factory chooses the timing.
            var taskExecutor = this.executorFactory.Create(executionInterval);

            // The typed parameters override container resolution of ITaskExecutor and ITaskAction,
            // binding this executor and action to the new service.
            return context.Resolve<ITaskBackgroundService>(
                new TypedParameter(typeof(ITaskExecutor), taskExecutor),
                new TypedParameter(typeof(ITaskAction), taskAction));
        }
    }
}
