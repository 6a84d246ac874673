// Stand-in for Unity's UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle: always complete, Completed runs at once.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        private readonly bool valid;

        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status) { Result = result; Status = status; valid = true; }

        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public bool IsValid() => valid;
        public TObject WaitForCompletion() => Result;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (valid) value(this); }
            remove { }
        }
    }

    public struct AsyncOperationHandle
    {
        /// <summary>
        /// Always false, unlike Addressables, where a handle to a started operation is valid.
        /// </summary>
        public bool IsValid() => false;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(default, AsyncOperationStatus.Failed);
    }
}
