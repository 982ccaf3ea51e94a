// Stand-in for the Windows SDK's ways to await an IAsyncOperation.
using System.Runtime.CompilerServices;
using Windows.Foundation;

// In namespace System, as the real ones are, so callers need no using for them.
namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation, CancellationToken token) =>
        ((AsyncOperation<TResult>)operation).Task.WaitAsync(token);

    public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) =>
        ((AsyncOperation<TResult>)operation).Task.GetAwaiter();
}
