/*
 * Chooses how the host runs: as a Windows service when Settings.RunAsService is true, otherwise
 * directly in the current process.
 */
#region Using Directives

using System;
using System.IO;

using Microsoft.AspNetCore.Hosting;

#endregion

namespace FolderMonitor.Services
{
    public static class ServiceManager
    {
        public static void Run(IWebHost host, Settings settings)
        {
            if (host is null)
                throw new ArgumentNullException("host");

            if (settings is null)
                throw new ArgumentNullException("settings");

            if (settings.RunAsService)
            {
                // ContentRoot is the executable's directory in service mode, so relative paths
                // used later resolve there.
                Directory.SetCurrentDirectory(settings.ContentRoot);
                using (AdministrationService service = new AdministrationService(host))
                {
                    // Blocks until the service stops; the service is disposed afterwards.
                    AdministrationService.Run(service);
                }
            }
            else
            {
                host.Run();
            }
        }
    }
}
