// Stand-in for Windows.Foundation (Windows Runtime, Windows only): the async interfaces that the
// helpers await, backed by a Task, plus the AsTask/GetAwaiter extensions that `await` needs.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncActionProgressHandler<TProgress>(IAsyncActionWithProgress<TProgress> asyncInfo, TProgress progressInfo);
    public delegate void AsyncActionWithProgressCompletedHandler<TProgress>(IAsyncActionWithProgress<TProgress> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);
    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
    }
    public interface IAsyncAction : IAsyncInfo
    {
        AsyncActionCompletedHandler Completed { get; set; }
    }
    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }
    public interface IAsyncActionWithProgress<TProgress> : IAsyncInfo
    {
        AsyncActionProgressHandler<TProgress> Progress { get; set; }
        AsyncActionWithProgressCompletedHandler<TProgress> Completed { get; set; }
    }
    public interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo
    {
        AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        TResult GetResults();
    }

    /// <summary>
    /// One running operation: the work runs as a Task that is handed a progress reporter.
    /// A Completed handler assigned after the work has ended is called at once, as on Windows.
    /// </summary>
    public interface ITaskHolder { Task UntypedTask { get; } }
    public interface ITaskHolder<TResult> : ITaskHolder { Task<TResult> Task { get; } }
    public interface IProgressHolder<TProgress> { Action<TProgress> ProgressSink { set; } }

    public class AsyncWork<TResult, TProgress> : ITaskHolder<TResult>, IProgressHolder<TProgress>, IAsyncAction, IAsyncOperation<TResult>,
        IAsyncActionWithProgress<TProgress>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        readonly object gate = new object();
        Delegate completed;
        public Task<TResult> Task { get; }
        public Task UntypedTask => Task;
        public Action<TProgress> ProgressSink { get; set; }

        public AsyncWork(Func<Action<TProgress>, TResult> work)
        {
            Task = System.Threading.Tasks.Task.Run(() => work(p => Report(p)));
            Task.ContinueWith(t => FireCompleted(), TaskContinuationOptions.ExecuteSynchronously);
        }

        void Report(TProgress p)
        {
            ProgressSink?.Invoke(p);
            var ap = actionProgress; if (ap != null) ap(this, p);
            var op = operationProgress; if (op != null) op(this, p);
        }

        public AsyncStatus Status
        {
            get
            {
                if (!Task.IsCompleted) return AsyncStatus.Started;
                if (Task.IsCanceled) return AsyncStatus.Canceled;
                return Task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
            }
        }
        public Exception ErrorCode => Task.Exception?.InnerException;
        public TResult GetResults() => Task.GetAwaiter().GetResult();

        void SetCompleted(Delegate d)
        {
            bool now;
            lock (gate) { completed = d; now = Task.IsCompleted; }
            if (now) FireCompleted();
        }
        void FireCompleted()
        {
            Delegate d;
            lock (gate) { d = completed; completed = null; }
            if (d == null) return;
            var s = Status;
            if (d is AsyncActionCompletedHandler a) a(this, s);
            else if (d is AsyncOperationCompletedHandler<TResult> o) o(this, s);
            else if (d is AsyncActionWithProgressCompletedHandler<TProgress> ap) ap(this, s);
            else if (d is AsyncOperationWithProgressCompletedHandler<TResult, TProgress> op) op(this, s);
        }

        AsyncActionProgressHandler<TProgress> actionProgress;
        AsyncOperationProgressHandler<TResult, TProgress> operationProgress;

        AsyncActionCompletedHandler IAsyncAction.Completed { get => completed as AsyncActionCompletedHandler; set => SetCompleted(value); }
        AsyncOperationCompletedHandler<TResult> IAsyncOperation<TResult>.Completed { get => completed as AsyncOperationCompletedHandler<TResult>; set => SetCompleted(value); }
        AsyncActionWithProgressCompletedHandler<TProgress> IAsyncActionWithProgress<TProgress>.Completed { get => completed as AsyncActionWithProgressCompletedHandler<TProgress>; set => SetCompleted(value); }
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> IAsyncOperationWithProgress<TResult, TProgress>.Completed { get => completed as AsyncOperationWithProgressCompletedHandler<TResult, TProgress>; set => SetCompleted(value); }
        AsyncActionProgressHandler<TProgress> IAsyncActionWithProgress<TProgress>.Progress { get => actionProgress; set => actionProgress = value; }
        AsyncOperationProgressHandler<TResult, TProgress> IAsyncOperationWithProgress<TResult, TProgress>.Progress { get => operationProgress; set => operationProgress = value; }
    }

    /// <summary>Helpers that start an AsyncWork for the stand-in's methods.</summary>
    public static class AsyncInfo
    {
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new AsyncWork<T, int>(p => work());
        public static IAsyncAction Run(Action work) => new AsyncWork<bool, int>(p => { work(); return true; });
        public static IAsyncOperationWithProgress<T, P> Run<T, P>(Func<Action<P>, T> work) => new AsyncWork<T, P>(work);
        public static IAsyncActionWithProgress<P> RunAction<P>(Action<Action<P>> work) => new AsyncWork<bool, P>(p => { work(p); return true; });
    }
}

namespace System
{
    /// <summary>The extensions that let code await Windows Runtime async results.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) => ((ITaskHolder)source).UntypedTask;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((ITaskHolder<TResult>)source).Task;
        public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source) => ((ITaskHolder)source).UntypedTask;
        public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source, IProgress<TProgress> progress)
        {
            ((IProgressHolder<TProgress>)source).ProgressSink = progress.Report;
            return source.AsTask();
        }
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => ((ITaskHolder<TResult>)source).Task;
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, IProgress<TProgress> progress)
        {
            ((IProgressHolder<TProgress>)source).ProgressSink = progress.Report;
            return source.AsTask();
        }
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter GetAwaiter<TProgress>(this IAsyncActionWithProgress<TProgress> source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => source.AsTask().GetAwaiter();
    }
}
