// Stand-in for the Windows API: the Windows.Foundation async operation that StartupManager waits on.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Completed,
        Canceled,
        Error
    }

    public interface IAsyncOperation<T>
    {
        /// <summary>Called with the operation and its status once it is done, even when set after that.</summary>
        Action<IAsyncOperation<T>, AsyncStatus> Completed { get; set; }

        /// <summary>The failure of the work, when the status is Error.</summary>
        Exception ErrorCode { get; }

        T GetResults();
    }

    /// <summary>An operation whose work runs when it is made.</summary>
    sealed class AsyncOperation<T> : IAsyncOperation<T>
    {
        readonly T result;
        readonly AsyncStatus status;
        Action<IAsyncOperation<T>, AsyncStatus> completed;

        public AsyncOperation(Func<T> work)
        {
            try
            {
                result = work();
                status = AsyncStatus.Completed;
            }
            catch (Exception ex)
            {
                ErrorCode = ex;
                status = AsyncStatus.Error;
            }
        }

        public Exception ErrorCode { get; }

        public Action<IAsyncOperation<T>, AsyncStatus> Completed
        {
            get => completed;
            set
            {
                completed = value;
                value?.Invoke(this, status);
            }
        }

        public T GetResults()
        {
            return result;
        }
    }
}
