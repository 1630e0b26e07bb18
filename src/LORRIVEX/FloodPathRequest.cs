using System;

namespace LORRIVEX
{
    /// <summary>A flow field towards one destination that a group of agents walks on.</summary>
    public class FloodPathRequest
    {
        /// <summary>Takes <paramref name="handles"/> off this flow field.</summary>
        public void RemoveFromFlowField(Handle[] handles)
        {
            throw new NotImplementedException("Command mode: send children to stations such as beds and seats");
        }
    }
}
