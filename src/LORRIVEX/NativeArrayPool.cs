/*
 * Recycles persistent NativeArrays in concurrent per-length stacks: Rent rounds requests up to a
 * power of two and reuses or allocates, Return restacks, and DisposeAll frees whatever is still
 * pooled.
 */
using System.Collections.Concurrent;
using Unity.Collections;

namespace LORRIVEX
{
    public class NativeArrayPool<T> where T : struct
    {
        private readonly ConcurrentDictionary<int, ConcurrentStack<NativeArray<T>>> _buckets = new ConcurrentDictionary<int, ConcurrentStack<NativeArray<T>>>();
        
        public NativeArray<T> Rent(int minCapacity)
        {
            int Capacity = NextPowerOfTwo(minCapacity);
            
            if (_buckets.TryGetValue(Capacity, out var stack) && stack.TryPop(out var array))
                return array;
            
            return new NativeArray<T>(Capacity, Allocator.Persistent);
        }
        
        public void Return(NativeArray<T> array)
        {
            if (!array.IsCreated) return;
            // Keyed by the array's own Length, so an array whose length is not a power of two is
            // never handed out again by Rent.
            _buckets.GetOrAdd(array.Length, static _ => new ConcurrentStack<NativeArray<T>>()).Push(array);
        }
        
        public void DisposeAll()
        {
            foreach (var kv in _buckets)
            {
                while (kv.Value.TryPop(out var arr))
                    if (arr.IsCreated) arr.Dispose();
            }
            _buckets.Clear();
        }
        
        private static int NextPowerOfTwo(int n)
        {
            if (n <= 1) return 1;
            // Subtracting one keeps exact powers unchanged; the shifts fill every bit below the
            // highest set bit, so 100 becomes 99, then 127, returned as 128.
            n--; n |= n >> 1; n |= n >> 2; n |= n >> 4; n |= n >> 8; n |= n >> 16;
            return n + 1;
        }
    }
}
