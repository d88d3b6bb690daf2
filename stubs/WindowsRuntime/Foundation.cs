// Stand-in for the Windows Runtime projection (Windows.Foundation), for the test build only: the
// app build gets the real one from the Windows SDK. Same shapes as the projection, limited to what
// the compiled src files and the other stand-ins use.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3,
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncStatus Status { get; }
        AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        void Cancel();
        TResult GetResults();
    }

    /// <summary>
    /// An operation whose result is known when it is made.
    /// </summary>
    internal sealed class CompletedOperation<TResult>(TResult result) : IAsyncOperation<TResult>
    {
        private AsyncOperationCompletedHandler<TResult> completed;

        public AsyncStatus Status => AsyncStatus.Completed;

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get => completed;
            set
            {
                completed = value;
                value?.Invoke(this, Status);
            }
        }

        public TResult GetResults() => result;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            var completion = new TaskCompletionSource<TResult>();
            source.Completed = (operation, status) =>
            {
                if (status == AsyncStatus.Completed)
                {
                    completion.SetResult(operation.GetResults());
                }
                else
                {
                    // An operation that ends in Error gives a canceled task here; the real
                    // extension faults the task with the operation's error.
                    completion.SetCanceled();
                }
            };
            return completion.Task.GetAwaiter();
        }
    }
}

namespace System.Windows.Threading
{
}

namespace Windows.Data.Xml.Dom
{
}

namespace Windows.Networking.BackgroundTransfer
{
}

namespace Windows.UI.Core
{
}

namespace Windows.System.UserProfile
{
}
