/*
 * Registers the application's feature modules with Autofac so that one container holds all of
 * them. The settings on this module are copied into the modules that need them when Load runs, so
 * they must be set before the container is built.
 */
using Autofac;
using FolderMonitor.Configuration;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Logging;
using FolderMonitor.Platform;
using FolderMonitor.Retrieval;
using FolderMonitor.Tasks;
using FolderMonitor.Web;
using FolderMonitor.Workflow;
using Module = Autofac.Module;

namespace FolderMonitor
{
    public class CoreModule : Module
    {
        public bool RunAsService { get; set; }
        public bool TestMode { get; set; }
        public LoggingSettings Logging { get; set; }
        public Services.ProcessingSettings Processing { get; set; }
        public Workflow.Models.WorkflowSettings Workflow { get; set; }
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<Configuration.ConfigurationModule>();
            builder.RegisterModule<Data.DataModule>();
            builder.RegisterModule<Intake.IntakeModule>();
            builder.RegisterModule<Retrieval.RetrievalModules>();
            // RunAsService goes to both the logging and platform modules. Modules created here
            // with new receive the current property values, while those registered by type are
            // default-constructed and get no settings from this module.
            builder.RegisterModule(new LoggingModule{RunAsService=RunAsService, Logging=Logging});
            builder.RegisterModule(new PlatformModule { RunAsService = RunAsService });
            builder.RegisterModule(new Services.ServicesModule { Processing = Processing });
            builder.RegisterModule<Tasks.TasksModule>();
            builder.RegisterModule<Web.WebModule>();
            builder.RegisterModule(new WorkflowModule { TestMode=TestMode, Workflow=Workflow });
        }
    }
}
