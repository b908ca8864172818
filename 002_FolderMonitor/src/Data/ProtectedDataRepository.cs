using FolderMonitor.Data.Protection;

namespace FolderMonitor.Data;

/// <summary>Repository decorator that applies a transform to protected data members of <typeparamref name="T"/>.</summary>
/// <typeparam name="T">Type of data handled by the underlying repository.</typeparam>
public class ProtectedDataRepository<
        T>
    : RepositoryDecoratorBase<T>
    where T : class
{
    private readonly IProtectedDataFilter _filter;

    public ProtectedDataRepository(
            IRepository<T> repository,
            IProtectedDataFilter filter)
        : base(repository)
    {
        _filter = filter ?? throw new ArgumentNullException(nameof(filter));
    }

    public override T? Read(
        T? defaultValue = null)
    {
        var result = base.Read(defaultValue);

        // The filter runs only on a value actually read; the caller's default comes back untouched
        // and is never unprotected as if it were ciphertext.
        if (!ReferenceEquals(result, defaultValue))
        {
            _filter.Apply(result!, TransformDirection.Unprotect);
        }

        return result;
    }

    public override void Write(
        T? value)
    {
        if (value != null)
        {
            // Protection mutates the caller's object in place, so after Write its marked members
            // hold protected values, not plain ones.
            _filter.Apply(value, TransformDirection.Protect);
        }

        base.Write(value);
    }
}
