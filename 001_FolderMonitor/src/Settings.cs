/*
 * Settings bound from configuration for startup: test and console flags, hosting addresses,
 * logging and workflow settings. RunAsService and ContentRoot have no setters; they are worked out
 * on each read, and ContentRoot depends on RunAsService. Hosting, Logging and Workflow start with
 * defaults so they are not null when configuration leaves them out.
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using FolderMonitor.Logging;
using FolderMonitor.Workflow.Models;

#endregion

namespace FolderMonitor
{
    public class Settings
    {
        #region Public Properties
        public bool TestMode
        { get; set; }

        public bool ConsoleMode
        { get; set; }

        /// <summary>
        /// True only on Windows with no debugger attached and ConsoleMode off; on any other OS it
        /// is always false.
        /// </summary>
        public bool RunAsService
        {
            get
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return false;

                bool isDebugging = System.Diagnostics.Debugger.IsAttached;
                return (!isDebugging && !ConsoleMode);
            }
        }

        public string ContentRoot
        {
            get
            {
                string contentRoot = Directory.GetCurrentDirectory() ;
                if (!RunAsService)
                    return contentRoot;

                string location = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;
                contentRoot = Path.GetDirectoryName(location);
                return contentRoot;
            }
        }

        public Host Hosting
        {
            get { return hosting; }
            // Null is replaced by a new Host, so Hosting is never null.
            set { hosting = value ?? new Host(); }
        } Host hosting = new Host();

        public LoggingSettings Logging
        { get; set; } = new LoggingSettings();

        public WorkflowSettings Workflow
        { get; set; } = new WorkflowSettings();
        #endregion

        #region Host Class
        public class Host
        {
            #region Constants
            const String DefaultAddress = "localhost";
            const int DefaultPort       = 7885;
            const int DefaultSSLPort    = 7886;
            #endregion

            #region Public Methods
            public string[] GetUrls()
            {
                List<string> urls = new List<string>() ;

                // A blank or whitespace-only address falls back to localhost.
                string address = String.IsNullOrWhiteSpace(Address) ? DefaultAddress : Address;

                urls.Add($"http://{address}:{Port ?? DefaultPort}") ;
                if (EnableSSL)
                    urls.Add($"https://{address}:{SSLPort ?? DefaultSSLPort}");

                return urls.ToArray() ;
            }
            #endregion

            #region Public Properties
            public String Address
            { get; set; } = DefaultAddress ;
            
            public uint? Port
            { get; set; } = (uint?) DefaultPort ;

            public bool EnableSSL
            { get; set; } = true;

            public uint? SSLPort
            { get; set; } = (uint?) DefaultSSLPort ;
            #endregion
        }
        #endregion
    }
}
