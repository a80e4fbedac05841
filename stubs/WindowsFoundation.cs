// Stand-in for the Windows Runtime asynchronous operation (Windows.Foundation.IAsyncOperation) and
// its AsTask extension. Operations run on the thread pool and never capture the caller's context.
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public AsyncOperation(System.Func<TResult> work)
        {
            Task = System.Threading.Tasks.Task.Run(work);
        }

        public Task<TResult> Task { get; }
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class AsyncOperationExtensions
    {
        /// <summary>
        /// The operation as a task that ends with it, or is cancelled as soon as the token is.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            ((AsyncOperation<TResult>)operation).Task.ContinueWith(task =>
            {
                registration.Dispose();
                if (task.IsFaulted)
                {
                    completion.TrySetException(task.Exception!.InnerExceptions);
                }
                else
                {
                    completion.TrySetResult(task.Result);
                }
            }, TaskScheduler.Default);
            return completion.Task;
        }
    }
}
