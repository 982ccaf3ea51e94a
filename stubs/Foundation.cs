// Stand-in for the Windows Runtime's asynchronous operations and typed events, as src/ uses them;
// on Windows the real ones come from the Windows SDK projection.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

public interface IAsyncOperation<TResult>
{
}

/// <summary>
/// The stand-in answers at once from its world, so every operation is already complete.
/// </summary>
internal sealed class AsyncOperation<TResult>(TResult result) : IAsyncOperation<TResult>
{
    public Task<TResult> Task { get; } = System.Threading.Tasks.Task.FromResult(result);
}
