// Stand-in for the framework assembly System.Runtime.WindowsRuntime, which .NET for Windows Store
// apps provides on Windows; the Windows project does not use it. These are the awaiters that let
// `await` take a WinRT asynchronous operation, each over a task that the operation's Completed
// handler ends.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        private static void complete<T>(TaskCompletionSource<T> tcs, IAsyncInfo info, AsyncStatus status, Func<T> results)
        {
            if (status == AsyncStatus.Completed)
            {
                tcs.TrySetResult(results());
            }
            else if (status == AsyncStatus.Error)
            {
                tcs.TrySetException(info.ErrorCode);
            }
            else
            {
                tcs.TrySetCanceled();
            }
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            var tcs = new TaskCompletionSource<bool>();
            source.Completed = (op, status) => complete(tcs, op, status, () => { op.GetResults(); return true; });
            return ((Task)tcs.Task).GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            var tcs = new TaskCompletionSource<TResult>();
            source.Completed = (op, status) => complete(tcs, op, status, op.GetResults);
            return tcs.Task.GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter<TProgress>(this IAsyncActionWithProgress<TProgress> source)
        {
            var tcs = new TaskCompletionSource<bool>();
            source.Completed = (op, status) => complete(tcs, op, status, () => { op.GetResults(); return true; });
            return ((Task)tcs.Task).GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            var tcs = new TaskCompletionSource<TResult>();
            source.Completed = (op, status) => complete(tcs, op, status, op.GetResults);
            return tcs.Task.GetAwaiter();
        }
    }
}
