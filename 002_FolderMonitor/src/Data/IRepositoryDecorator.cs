namespace FolderMonitor.Data;

/// <summary>Interface for repositories that decorate / extend an underlying <see cref="IRepository{T}"/>.</summary>
/// <typeparam name="T">Type of data handled by the underlying repository.</typeparam>
public interface IRepositoryDecorator<
        T> : IRepository<T>
    where T : class
{
    /// <summary>
    /// The wrapped repository; decorators may chain, so this can be another decorator.
    /// </summary>
    IRepository<T> Repository { get; }
}
