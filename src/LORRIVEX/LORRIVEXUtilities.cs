/*
 * Keeps a screen-icon map keyed by stable index and dispatches two compute shaders on instances
 * resolved through World.lorrivex. Handles resolve to physical indices, with ushort.MaxValue
 * meaning unresolved. The jump passes one instance to its kernel through global shader values,
 * while the move-away kernel gets a buffer of resolved indices plus the instance matrices. That
 * index buffer is reused across calls, grows when too small, and is released on destroy.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXUtilities : MonoBehaviour
    {
        [SerializeField] private ComputeShader jumpShader;

        [SerializeField] private ComputeShader moveAwayShader;

        private ComputeBuffer _moveAwayIndices;

        public struct InfoDeltaResult
        {
            public bool requestSucceeded;
            public Faction faction;
        }

        /// <summary>
        /// Only icons other than NONE are stored; a missing key reads as NONE, so removing an entry
        /// is the same as setting NONE.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ushort, ScreenIcon> _screenIcons = new System.Collections.Generic.Dictionary<ushort, ScreenIcon>();

        public event Action<InfoDeltaResult> onHungerChanged;

        public void SetInstancesScreenIconIndex(Handle[] handles, ScreenIcon icon)
        {
            if (handles == null)
            {
                return;
            }

            foreach (Handle handle in handles)
            {
                SetScreenIcon(handle.stableIndex, icon);
            }
        }

        public void SetInstancesScreenIconIndex(CommandOwnershipToken owner, ScreenIcon icon)
        {
            if (owner == null)
            {
                return;
            }

            foreach (ushort stableIndex in owner.StableIndices)
            {
                SetScreenIcon(stableIndex, icon);
            }
        }

        public ScreenIcon GetScreenIcon(Handle handle)
        {
            return _screenIcons.TryGetValue(handle.stableIndex, out ScreenIcon icon) ? icon : ScreenIcon.NONE;
        }

        private void SetScreenIcon(ushort stableIndex, ScreenIcon icon)
        {
            // The null handle's stable index is never stored.
            if (stableIndex == Handle.Null.stableIndex)
            {
                return;
            }

            if (icon == ScreenIcon.NONE)
            {
                _screenIcons.Remove(stableIndex);
            }
            else
            {
                _screenIcons[stableIndex] = icon;
            }
        }

        /// <summary>False when the jump cannot start this frame, so the caller tries again.</summary>
        public bool TryDispatchPlayerJump(Handle handle, float impulse, Action onJumped)
        {
            // A missing World.lorrivex is treated like an unresolved handle.
            ushort physicalIndex = World.lorrivex != null ? World.lorrivex.ResolveHandle(handle) : ushort.MaxValue;
            if (physicalIndex == ushort.MaxValue)
            {
                return false;
            }

            // Set as globals, so the kernel reads them without being bound to this shader.
            Shader.SetGlobalInt(Constants.jumpPhysicalIndexID, physicalIndex);
            Shader.SetGlobalFloat(Constants.jumpVelocityID, impulse);
            if (jumpShader != null)
            {
                jumpShader.Dispatch(jumpShader.FindKernel("PlayerJump"), 1, 1, 1);
            }

            // onJumped runs and true is returned even when no jump shader is assigned.
            onJumped?.Invoke();
            return true;
        }

        public void SetInstancesMoveAwayFromPointImmediate(Handle[] handles, Vector3 point)
        {
            if (moveAwayShader == null || handles == null || handles.Length == 0 || World.lorrivex == null)
            {
                return;
            }

            // Sized for every handle, but only the first count entries are filled; unresolved
            // handles are skipped.
            uint[] physicalIndices = new uint[handles.Length];
            int count = 0;
            for (int i = 0; i < handles.Length; i++)
            {
                ushort physicalIndex = World.lorrivex.ResolveHandle(handles[i]);
                if (physicalIndex != ushort.MaxValue)
                {
                    physicalIndices[count++] = physicalIndex;
                }
            }

            if (count == 0)
            {
                return;
            }

            // Reallocated only when too small, so the buffer may hold more than count entries; the
            // kernel is given count separately.
            if (_moveAwayIndices == null || _moveAwayIndices.count < physicalIndices.Length)
            {
                _moveAwayIndices?.Release();
                _moveAwayIndices = new ComputeBuffer(physicalIndices.Length, sizeof(uint));
            }

            _moveAwayIndices.SetData(physicalIndices, 0, 0, count);
            int kernel = moveAwayShader.FindKernel("MoveAwayFromPoint");
            moveAwayShader.SetBuffer(kernel, Constants.lorrivexInstanceMatricesID, World.lorrivex.GetInstanceMatricesBuffer());
            moveAwayShader.SetBuffer(kernel, Constants.instanceIndicesID, _moveAwayIndices);
            moveAwayShader.SetInt(Constants.instanceCountID, count);
            moveAwayShader.SetVector(Constants.moveAwayFromPointID, point);
            // Rounds up to whole groups of 64: 100 instances give 2 groups, 64 give 1.
            moveAwayShader.Dispatch(kernel, (count + 63) / 64, 1, 1);
        }

        private void OnDestroy()
        {
            _moveAwayIndices?.Release();
        }
    }
}
