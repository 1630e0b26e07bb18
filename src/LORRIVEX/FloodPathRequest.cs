using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A flow field towards one destination that a group of agents walks on. It holds one of
    /// <see cref="NavManager"/>'s flow-field slots until it is disposed; the flood and the walking are the GPU's.
    /// </summary>
    public class FloodPathRequest
    {
        private readonly FlowField _flowField;
        private readonly HashSet<Handle> _agents = new HashSet<Handle>();

        public FloodPathRequest(FlowField flowField, Vector3 destination, int goalRadius)
        {
            _flowField = flowField;
            Destination = destination;
            GoalRadius = goalRadius;
        }

        /// <summary>Where the flow field leads.</summary>
        public Vector3 Destination { get; private set; }

        /// <summary>How many cells from the destination cell an agent counts as arrived.</summary>
        public int GoalRadius { get; }

        public bool IsDisposed { get; private set; }

        public int AgentCount => _agents.Count;

        public bool Contains(Handle handle)
        {
            return _agents.Contains(handle);
        }

        /// <summary>Puts <paramref name="handles"/> on this flow field; null handles do nothing.</summary>
        public void AddToFlowField(Handle[] handles)
        {
            if (handles == null || IsDisposed)
            {
                return;
            }

            foreach (Handle handle in handles)
            {
                if (!handle.isNull)
                {
                    _agents.Add(handle);
                }
            }
        }

        /// <summary>Takes <paramref name="handles"/> off this flow field.</summary>
        public void RemoveFromFlowField(Handle[] handles)
        {
            if (handles == null)
            {
                return;
            }

            foreach (Handle handle in handles)
            {
                _agents.Remove(handle);
            }
        }

        /// <summary>Moves the end of the path.</summary>
        public void SetDestination(Vector3 destination)
        {
            Destination = destination;
        }

        /// <summary>
        /// True when <paramref name="handle"/>'s current matrix puts it within <see cref="GoalRadius"/> cells of the
        /// destination cell, horizontally.
        /// </summary>
        public bool HasArrived(Handle handle)
        {
            Matrix4x4? matrix = World.lorrivex != null ? World.lorrivex.GetInstanceMatrixImmediate(handle) : null;
            if (!matrix.HasValue)
            {
                return false;
            }

            Vector3 position = matrix.Value.GetColumn(3);
            int dx = Mathf.Abs(Mathf.FloorToInt(position.x) - Mathf.FloorToInt(Destination.x));
            int dz = Mathf.Abs(Mathf.FloorToInt(position.z) - Mathf.FloorToInt(Destination.z));
            return Mathf.Max(dx, dz) <= GoalRadius;
        }

        /// <summary>Takes every agent off and frees the flow-field slot.</summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            _agents.Clear();
            _flowField.Dispose();
        }
    }
}
