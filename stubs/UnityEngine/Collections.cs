// Stand-in for Unity.Collections: NativeArray<T> is backed by a managed array; the allocator is only recorded.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { None = 1, Persistent = 4 }
    public enum NativeArrayOptions { ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            items = new T[length];
        }

        // Wraps array without copying (used by the stand-in's readback).
        internal NativeArray(T[] array, Allocator allocator) { items = array; }

        public bool IsCreated => items != null;
        public int Length => items?.Length ?? 0;

        /// <summary>
        /// Read-only in this stub, unlike Unity's NativeArray, whose indexer also sets elements.
        /// </summary>
        public T this[int index] => Items[index];

        private T[] Items => items ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");

        public void Dispose() => items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
