using FolderMonitor.Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FolderMonitor.Services;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor;

/// <summary>
/// Program settings.
/// </summary>
public class Settings
{
   /// <summary>
   /// Logging settings.
   /// </summary>
   public LoggingSettings Logging { get; set; } = new();
      
   /// <summary>
   /// Workflow settings.
   /// </summary>
   public WorkflowSettings Workflow { get; set; } = new();

   /// <summary>
   /// Processing settings.
   /// </summary>
   public ProcessingSettings Processing { get; set; } = new();

   /// <summary>
   /// Test mode toggle.
   /// </summary>
   public bool TestMode { get; set; }

   /// <summary>
   /// Console mode toggle.
   /// </summary>
   public bool ConsoleMode { get; set; } = false;

   /// <summary>
   /// Service mode toggle.
   /// </summary>
   public bool RunAsService => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !Debugger.IsAttached && !ConsoleMode;
}
