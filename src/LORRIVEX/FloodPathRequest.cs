/*
 * Keeps the set of agent handles steered by one flow field towards a destination, and judges
 * arrival by grid cells. Agents join and leave by handle; Dispose empties the set and disposes the
 * flow field once, after which additions are ignored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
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

        public Vector3 Destination { get; private set; }

        /// <summary>How many cells from the destination cell an agent counts as arrived.</summary>
        public int GoalRadius { get; }

        public bool IsDisposed { get; private set; }

        public int AgentCount => _agents.Count;

        public bool Contains(Handle handle)
        {
            return _agents.Contains(handle);
        }

        public Handle[] GetAgents()
        {
            // Returns a copy, so callers may change the set while walking the result.
            return new List<Handle>(_agents).ToArray();
        }

        public void AddToFlowField(Handle[] handles)
        {
            if (handles == null || IsDisposed)
            {
                return;
            }

            foreach (Handle handle in handles)
            {
                // Null handles are skipped; the HashSet drops duplicates.
                if (!handle.isNull)
                {
                    _agents.Add(handle);
                }
            }
        }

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

        public void SetDestination(Vector3 destination)
        {
            // Only the stored destination changes; the flow field is not touched here.
            Destination = destination;
        }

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
            // Arrival uses the larger of the x and z cell gaps: at (10.7, 5.2) with destination
            // (12.1, 5.9), dx = |10 − 12| = 2 and dz = 0, so a GoalRadius of 2 counts as arrived.
            return Mathf.Max(dx, dz) <= GoalRadius;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            // Set first, so a second Dispose returns early and the flow field is disposed only
            // once.
            IsDisposed = true;
            _agents.Clear();
            _flowField.Dispose();
        }
    }
}
