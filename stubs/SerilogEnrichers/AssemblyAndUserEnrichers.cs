// Stand-in for the Serilog enricher package that offers WithAssemblyName, WithAssemblyVersion and
// WithUserName; no registry here serves it. Compiled into the core library. Each enricher adds its
// property to every event: the entry assembly's name, its version, the current user name.
using System.Reflection;
using Serilog.Configuration;

namespace Serilog;

public static class AssemblyAndUserEnricherExtensions
{
    private static AssemblyName EntryAssemblyName =>
        (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();

    public static LoggerConfiguration WithAssemblyName(this LoggerEnrichmentConfiguration enrich) =>
        enrich.WithProperty("AssemblyName", EntryAssemblyName.Name);

    public static LoggerConfiguration WithAssemblyVersion(this LoggerEnrichmentConfiguration enrich) =>
        enrich.WithProperty("AssemblyVersion", EntryAssemblyName.Version?.ToString());

    public static LoggerConfiguration WithUserName(this LoggerEnrichmentConfiguration enrich) =>
        enrich.WithProperty("UserName", Environment.UserName);
}
