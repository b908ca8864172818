/*
 * Registers the Workflow settings with Autofac and picks which IWorkflowClient implementation is
 * used.
 */
using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Workflow
{
    public class WorkflowModule : Module
    {
        public bool TestMode { get; set; } = false;
        public WorkflowSettings Workflow { get; set; } = null;

        protected override void Load(ContainerBuilder builder)
        {
            // When no settings were configured, a default WorkflowSettings is registered, so
            // components that need it still resolve.
            _ = builder.RegisterInstance(this.Workflow ?? new WorkflowSettings()).AsSelf().SingleInstance();
            // TestMode selects TestWorkflowClient instead of DefaultWorkflowClient; either one is
            // registered as a single instance.
            if (this.TestMode == true)
                _ = builder.RegisterType<TestWorkflowClient>().As<IWorkflowClient>().SingleInstance();
            else
                _ = builder.RegisterType<DefaultWorkflowClient>().As<IWorkflowClient>().SingleInstance();
        }
    }
}
