using Autofac;
using FolderMonitor.Workflow.Models;


namespace FolderMonitor.Workflow
{
    /// <summary>
    /// Defines a module that adds workflow services.
    /// </summary>
    public class WorkflowModule : Autofac.Module
    {
        /// <summary>
        /// Gets or sets a value indicating whether the application is running in test mode.
        /// </summary>
        public bool TestMode { get; set; }

        /// <summary>
        /// Gets or sets the settings used to configure access to the workflow web services.
        /// </summary>
        public WorkflowSettings Workflow { get; set; }

        /// <summary>
        /// Called when an attached module is being configured.
        /// </summary>
        /// <param name="builder">The <see cref="Autofac.ContainerBuilder"/> being configured.</param>
        protected override void Load(Autofac.ContainerBuilder builder)
        {
            // Register the WorkflowSettings model instance as itsef
            builder.RegisterInstance(Workflow ?? new WorkflowSettings())
                .AsSelf()
                .SingleInstance();

            // Register the default implementation for the IWorkflowClient service
            if (TestMode)
            {
                // TestMode swaps in TestWorkflowClient for the real client. Either registration is
                // single instance, so one client, and any credential set on it, is shared by
                // everything that resolves IWorkflowClient. A null Workflow setting falls back to
                // the default WorkflowSettings addresses.
                builder.RegisterType<TestWorkflowClient>()
                    .As<IWorkflowClient>()
                    .SingleInstance();
            }
            else
            {
                // Used whenever TestMode is false, which is the default for the property.
                builder.RegisterType<DefaultWorkflowClient>()
                    .As<IWorkflowClient>()
                    .SingleInstance();
            }
        }
    }
}
