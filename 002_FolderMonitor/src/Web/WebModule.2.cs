using Autofac;
using System.Net.Http;

namespace FolderMonitor.Web
{
    public class WebModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // A single HttpClient instance is registered and shared by every component that
            // resolves it.
            _ = builder.Register(ctx => new HttpClient()).As<HttpClient>().SingleInstance();
        }
    }
}
