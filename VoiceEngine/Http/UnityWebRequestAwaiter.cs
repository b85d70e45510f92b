/*
 * Lets a UnityWebRequestAsyncOperation be awaited directly: the GetAwaiter extension wraps it in a
 * struct awaiter that reports completion from isDone and resumes through the operation's completed
 * event. GetResult neither returns nor throws, so callers must inspect the request's result
 * themselves.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

namespace VoiceEngine.Http
{
    public static class UnityWebRequestAwaiterExtensions
    {
        public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation operation)
        {
            return new UnityWebRequestAwaiter(operation);
        }
    }

    public readonly struct UnityWebRequestAwaiter : INotifyCompletion
    {
        private readonly UnityWebRequestAsyncOperation _operation;

        public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation operation)
        {
            _operation = operation ?? throw new ArgumentNullException(nameof(operation));
        }

        public bool IsCompleted => _operation.isDone;

        public void OnCompleted(Action continuation)
        {
            // The continuation runs when Unity raises completed for this operation.
            _operation.completed += _ => continuation();
        }

        public void GetResult()
        {
            // No awaiter-specific resource observes the failure state.
            // Callers retain result, responseCode, error, and download data.
        }
    }
}
