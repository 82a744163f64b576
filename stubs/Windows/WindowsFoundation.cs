// Stand-in for the WinRT plumbing that the Windows build gets from the Windows SDK projection
// (Windows.Foundation and System.WindowsRuntimeSystemExtensions), for the net10.0 build only. An
// asynchronous operation here is a plain Task.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public readonly record struct Size(double Width, double Height);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    internal sealed class TaskAsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> Task { get; } = task;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(
            this global::Windows.Foundation.IAsyncOperation<TResult> operation,
            CancellationToken cancellationToken) => operation.Task.WaitAsync(cancellationToken);
    }
}
