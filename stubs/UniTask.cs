// Stand-in for Cysharp's UniTask (not its code): Delay in the engine's frame loop, async
// UniTaskVoid methods and Forget.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Lets async UniTaskVoid methods run in the host's frame loop. Start runs the state machine at
    /// once, and each awaited Delay queues its resumption in Runtime.delays with its token and a
    /// deadline taken from Time.time. An exception from the method is sent to Debug.LogError.
    /// </summary>
    public readonly struct UniTask
    {
        private readonly float due;
        private readonly CancellationToken token;
        private UniTask(float due, CancellationToken token) { this.due = due; this.token = token; }

        /// <summary>
        /// Resumes in the frame loop once that much game time has passed, or throws
        /// OperationCanceledException once cancelled.
        /// </summary>
        public static UniTask Delay(int millisecondsDelay, CancellationToken cancellationToken = default) =>
            new UniTask(Time.time + millisecondsDelay / 1000f, cancellationToken);

        public Awaiter GetAwaiter() => new Awaiter(due, token);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly float due;
            private readonly CancellationToken token;
            internal Awaiter(float due, CancellationToken token) { this.due = due; this.token = token; }
            public bool IsCompleted => false;
            public void GetResult() => token.ThrowIfCancellationRequested();
            public void OnCompleted(Action continuation) => Runtime.delays.Add((due, token, continuation));
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => Debug.LogError(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine machine = stateMachine;
            awaiter.OnCompleted(machine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine machine = stateMachine;
            awaiter.UnsafeOnCompleted(machine.MoveNext);
        }
    }
}
