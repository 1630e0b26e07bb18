/*
 * Carries an id byte and a cell count for a flow field, along with shared sizing constants, and
 * notifies subscribers once when it is disposed.
 */
using System;


namespace LORRIVEX
{
    public class FlowField : IDisposable
    {
        public const int FLOW_BUCKET_COUNT = 8192;
        public const int FLOW_BUCKET_MAX = 4;
        public const int FLOW_COUNTS_PER_UINT = 8;

        public readonly byte id;
        public readonly int cells;

        public event Action<FlowField> OnDisposed;
        
        private bool disposed = false;

        public FlowField(byte _id, int _cells)
        {
            id = _id;
            cells = _cells;
        }

        public void Dispose()
        {
            // Repeated calls return here, so OnDisposed fires at most once.
            if(disposed) return;
            disposed = true;
            
            OnDisposed?.Invoke(this);
            OnDisposed = null;
        }
    }
}
