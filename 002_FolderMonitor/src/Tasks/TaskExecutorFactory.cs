using Autofac;

using System;

namespace FolderMonitor.Tasks
{
    /// <summary>
    /// Defines the default implementation of an <see cref="ITaskExecutorFactory"/>.
    /// </summary>
    public class TaskExecutorFactory : ITaskExecutorFactory
    {
        /// <summary>
        /// Contains teh Autofac context instance.
        /// </summary>
        private readonly IComponentContext context;

        /// <summary>
        /// Initializes a new <see cref="TaskExecutorFactory"/> using the specified <see cref="IComponentContext"/>.
        /// </summary>
        /// <param name="context">The <see cref="IComponentContext"/> instance used to resolve instances.</param>
        public TaskExecutorFactory(IComponentContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Creates an <see cref="ITaskExecutor" /> with the option of specifying a periodic execution interval.
        /// </summary>
        /// <param name="executionInterval">
        /// The <see cref="TimeSpan"/> representing the periodic execution interval.  If the value is <see langword="null"/>,
        /// the returned <see cref="ITaskExecutor"/> uses default behavior instead of being decorated with periodic behavior.
        /// </param>
        /// <returns>
        /// An <see cref="ITaskExecutor"/> instance that is optionally decorated with periodic execution behavior.
        /// </returns>
        public ITaskExecutor Create(TimeSpan? executionInterval = default)
        {
            // A fresh plain executor is resolved on each call, since ITaskExecutor is registered
            // per dependency. A null interval returns it undecorated, with no scheduling.
            ITaskExecutor executor = context.Resolve<ITaskExecutor>();
            if (executionInterval is null)
            {
                return executor;
            }

            // The TypedParameter hands the executor resolved above to the decorator's constructor,
            // so Autofac does not resolve a second inner one. A zero interval makes every
            // evaluation run, because Now is always at or after the last completion.
            executor = context.Resolve<IPeriodicTaskExecutor>(new TypedParameter(typeof(ITaskExecutor), executor));
            ((IPeriodicTaskExecutor)executor).ExecutionInterval = executionInterval.Value;
            return executor;
        }
    }
}
