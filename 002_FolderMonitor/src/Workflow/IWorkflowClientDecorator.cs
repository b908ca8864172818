namespace FolderMonitor.Workflow;
/// <summary>Interface for classes that wrap / decorate / replace an <see cref="IWorkflowClient"/> resource.</summary>
public interface IWorkflowClientDecorator
    : IWorkflowClient
{
    /// <summary>
    /// The wrapped client; it may itself be a decorator in a chain.
    /// </summary>
    IWorkflowClient Client { get; }
}
