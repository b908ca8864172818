namespace FolderMonitor.Data;

/// <summary>Repository that provides the ability to intercept and alter <see cref="IRepository{T}"/> calls.</summary>
/// <typeparam name="T">Type of data handled by the underlying repository.</typeparam>
public abstract class RepositoryDecoratorBase<
        T>
    : IRepositoryDecorator<T>
    where T : class
{
    protected RepositoryDecoratorBase(
            IRepository<T> repository)
    {
        Repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public IRepository<T> Repository { get; }

    public virtual T? Read(
        T? defaultValue = null) =>
        Repository.Read(defaultValue);

    public virtual void Write(
        T? value) =>
        Repository.Write(value);

    public virtual void Delete() =>
        Repository.Delete();

    /// <summary>
    /// Not virtual, so decorators cannot intercept it; the time always comes from the wrapped
    /// repository.
    /// </summary>
    public DateTime? GetLastModifiedTime() =>
        Repository.GetLastModifiedTime();

    /// <summary>
    /// Passes straight to the wrapped repository, bypassing this decorator's Read and Write
    /// overrides unless Modify is overridden too.
    /// </summary>
    public virtual T Modify(
        Func<T?, T?> updateFunc,
        T? defaultValue = null) =>
        Repository.Modify(updateFunc, defaultValue);
}
