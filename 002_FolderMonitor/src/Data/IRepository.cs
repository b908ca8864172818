namespace FolderMonitor.Data;

/// <summary>Repository that provides an abstraction over some form of data backing.</summary>
/// <typeparam name="T">Type of data returned by the repository.</typeparam>
public interface IRepository<
        T>
    where T : class
{
    /// <summary>
    /// defaultValue is returned when nothing is stored; ProtectedDataRepository tells it apart from
    /// stored data by reference.
    /// </summary>
    T? Read(T? defaultValue = null);
    void Write(T? value);

    /// <summary>Reads the value of <typeparamref name="T"/>, calls <paramref name="updateFunc"/> to create a new value for <typeparamref name="T"/>, and writes the value back to the repository.</summary>
    /// <param name="updateFunc">Function that will be evaluated to update the repository.</param>
    /// <param name="defaultValue">Default value to use, if the repository does not have an existing value.</param>
    T Modify(Func<T?, T?> updateFunc, T? defaultValue = null);

    void Delete();
    DateTime? GetLastModifiedTime();
}
