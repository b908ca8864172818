using Autofac;

using System.Net.Http;

namespace FolderMonitor.Web
{
    /// <summary>
    /// Defines a module that registers web-related services.
    /// </summary>
    public class WebModule : Module
    {
        /// <summary>
        /// Called when an attached module is being configured.
        /// </summary>
        /// <param name="builder">The <see cref="ContainerBuilder"/> being configured.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // Register the default HttpClient implementation as a single instance to-be
            // shared throughout the application.
            // It is made available by registering the HttpClient class as itself, meaning
            // that any requests from Autofac to resolve the type HttpClient (one wants an
            // argument of type HttpClient in its constructor) will get the same client
            builder.Register(ctx => new HttpClient()).As<HttpClient>().SingleInstance();
        }
    }
}
