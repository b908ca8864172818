namespace FolderMonitor.Core.Validation;

/// <summary>Error body of a refused request; serializes as {"message": ...}.</summary>
public class ErrorResult<T>
{
    public ErrorResult(T message)
    {
        Message = message;
    }

    public T Message { get; }
}
