// Stand-in for UniTask (Cysharp.Threading.Tasks): Task-based UniTask/UniTask<T>/UniTaskVoid whose waits run in the engine's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// UniTask and UniTask&lt;T&gt; wrap a Task. The three builders let async methods return them
    /// by passing every step to the framework's Task builders. Delay, DelayFrame and WaitUntil
    /// register a check with Engine.AddTick. The check returns false until the condition holds and
    /// true after it has completed the task; if the condition throws, the check faults the task
    /// instead. UniTaskVoid and Forget log faults through Debug.LogException rather than dropping
    /// them.
    /// </summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task;
        public UniTask(Task task) { this.task = task; }
        public Task AsTask() => task ?? Task.CompletedTask;
        /// <summary>
        /// Because it is backed by a Task, this can be awaited any number of times, unlike a real
        /// UniTask, which may be awaited only once.
        /// </summary>
        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        public static UniTask CompletedTask => default;
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));
        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));

        // Simulated time: done in the frame where game time reaches the delay.
        public static UniTask Delay(TimeSpan delay)
        {
            var due = Engine.Now + delay.TotalSeconds;
            return Until(() => Engine.Now + 1e-9 >= due);
        }
        public static UniTask Delay(int millisecondsDelay) => Delay(TimeSpan.FromMilliseconds(millisecondsDelay));

        public static UniTask DelayFrame(int delayFrameCount)
        {
            var due = Engine.frame + Math.Max(delayFrameCount, 1);
            return Until(() => Engine.frame >= due);
        }
        public static UniTask NextFrame() => DelayFrame(1);

        // Checked once a frame, from the next frame loop on.
        public static UniTask WaitUntil(Func<bool> predicate) => Until(predicate);

        static UniTask Until(Func<bool> ready)
        {
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Engine.AddTick(() =>
            {
                try
                {
                    if (!ready()) return false;
                    source.TrySetResult(true);
                }
                catch (Exception e) { source.TrySetException(e); }
                return true;
            });
            return new UniTask(source.Task);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> task;
        public UniTask(Task<T> task) { this.task = task; }
        public Task<T> AsTask() => task ?? Task.FromResult(default(T));
        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();
        public static implicit operator UniTask(UniTask<T> t) => new UniTask(t.AsTask());
    }

    // Exceptions of an async UniTaskVoid are logged, never lost.
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public class UniTaskCompletionSource
    {
        readonly TaskCompletionSource<bool> source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask Task => new UniTask(source.Task);
        public bool TrySetResult() => source.TrySetResult(true);
        public bool TrySetException(Exception exception) => source.TrySetException(exception);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        public UniTask<T> Task => new UniTask<T>(source.Task);
        public bool TrySetResult(T result) => source.TrySetResult(result);
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task) => LogFault(task.AsTask());
        public static void Forget<T>(this UniTask<T> task) => LogFault(task.AsTask());

        static void LogFault(Task task) =>
            task.ContinueWith(t => Debug.LogException(t.Exception.InnerException),
                default, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        public static async UniTask ContinueWith(this UniTask task, Action continuation)
        {
            await task;
            continuation();
        }
    }

    // Builders over the Task builders.
    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder b;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { b = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(b.Task);
        public void Start<TSM>(ref TSM sm) where TSM : IAsyncStateMachine => b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => b.SetStateMachine(sm);
        public void SetResult() => b.SetResult();
        public void SetException(Exception e) => b.SetException(e);
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> b;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { b = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(b.Task);
        public void Start<TSM>(ref TSM sm) where TSM : IAsyncStateMachine => b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => b.SetStateMachine(sm);
        public void SetResult(T result) => b.SetResult(result);
        public void SetException(Exception e) => b.SetException(e);
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        AsyncTaskMethodBuilder b;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { b = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TSM>(ref TSM sm) where TSM : IAsyncStateMachine => b.Start(ref sm);
        public void SetStateMachine(IAsyncStateMachine sm) => b.SetStateMachine(sm);
        public void SetResult() => b.SetResult();
        public void SetException(Exception e)
        {
            if (!(e is OperationCanceledException)) Debug.LogException(e);
            b.SetResult();
        }
        public void AwaitOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : INotifyCompletion where TSM : IAsyncStateMachine => b.AwaitOnCompleted(ref a, ref sm);
        public void AwaitUnsafeOnCompleted<TA, TSM>(ref TA a, ref TSM sm) where TA : ICriticalNotifyCompletion where TSM : IAsyncStateMachine => b.AwaitUnsafeOnCompleted(ref a, ref sm);
    }
}
