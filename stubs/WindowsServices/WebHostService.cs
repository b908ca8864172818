// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService, whose package is not
// served here. A Windows service that starts the web host on service start and stops it on service
// stop, calling the OnStarting/OnStarted/OnStopping/OnStopped hooks around that. Windows only.
using System;
using System.ServiceProcess;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost host;

        public WebHostService(IWebHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            host.Start();
            OnStarted();
        }

        protected sealed override void OnStop()
        {
            OnStopping();
            host.StopAsync().GetAwaiter().GetResult();
            host.Dispose();
            OnStopped();
        }

        protected virtual void OnStarting(string[] args)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopping()
        {
        }

        protected virtual void OnStopped()
        {
        }
    }
}
