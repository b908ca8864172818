/*
 * Windows service wrapper around the web host that names the service and writes each lifecycle
 * step to the console before calling the base handler.
 */
#region Using Directives

using System;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;

#endregion

namespace FolderMonitor.Services
{
    class AdministrationService : WebHostService
    {
        public AdministrationService(IWebHost host) : base(host)
        {
            // The name is fixed here and appears in every console line below.
            ServiceName = "CIFolderMonAdmin";
        }

        protected override void OnStarting(string[] args)
        {
            Console.WriteLine($"[{ServiceName}] Service starting.");
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            Console.WriteLine($"[{ServiceName}] Service started.");
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            Console.WriteLine($"[{ServiceName}] Service stopping.");
            base.OnStopping();
        }

        protected override void OnStopped()
        {
            Console.WriteLine($"[{ServiceName}] Service stopped.");
            base.OnStopped();
        }
    }
}
