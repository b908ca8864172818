/*
 * Builds the application's Autofac container by registering each feature module, forwarding its
 * own settings properties to the modules that take them: logging and platform get RunAsService,
 * services get Processing, and workflow gets TestMode and Workflow.
 */
using Autofac;
using FolderMonitor.Configuration;
using FolderMonitor.Logging;
using FolderMonitor.Retrieval;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Services;
using FolderMonitor.Web;
using FolderMonitor.Workflow;
using FolderMonitor.Workflow.Models;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace FolderMonitor;

public class CoreModule : Module
{
    public bool RunAsService { get; set; }
    public bool TestMode { get; set; }
    public LoggingSettings Logging { get; set; }
    public ProcessingSettings Processing { get; set; }
    public WorkflowSettings Workflow { get; set; }

    /// <summary>
    /// The properties must be assigned before the builder calls Load, because each nested module is
    /// handed the values present at that moment.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterModule<ConfigurationModule>();
        builder.RegisterModule<Data.DataModule>();
        builder.RegisterModule<Intake.IntakeModule>();
        builder.RegisterModule<RetrievalModules>();
        builder.RegisterModule(new LoggingModule { RunAsService = RunAsService, Logging = Logging });
        builder.RegisterModule(new Platform.PlatformModule { RunAsService = RunAsService });
        builder.RegisterModule(new ServicesModule { Processing = Processing });
        builder.RegisterModule<Tasks.TasksModule>();
        builder.RegisterModule<WebModule>();
        builder.RegisterModule(new WorkflowModule { TestMode = TestMode, Workflow = Workflow });
    }
}
