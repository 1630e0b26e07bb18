using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// GPU helpers that act on groups of creature instances: screen icons, the player's jump, fleeing, and hunger changes.
    /// </summary>
    public class LORRIVEXUtilities : MonoBehaviour
    {
        /// <summary>Applies the jump globals to the possessed instance; the scene may leave it empty.</summary>
        [SerializeField] private ComputeShader jumpShader;

        /// <summary>Sends instances away from a point; the scene may leave it empty.</summary>
        [SerializeField] private ComputeShader moveAwayShader;

        private ComputeBuffer _moveAwayIndices;

        /// <summary>The answer to a request that changed an instance's info.</summary>
        public struct InfoDeltaResult
        {
            public bool requestSucceeded;
            public Faction faction;
        }

        /// <summary>The screen icon of each instance that shows one, by stable index.</summary>
        private readonly System.Collections.Generic.Dictionary<ushort, ScreenIcon> _screenIcons = new System.Collections.Generic.Dictionary<ushort, ScreenIcon>();

        /// <summary>Raised when a hunger change has been applied on the GPU.</summary>
        public event Action<InfoDeltaResult> onHungerChanged;

        /// <summary>Shows <paramref name="icon"/> over each instance; null handles do nothing.</summary>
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

        /// <summary>Shows <paramref name="icon"/> over every instance that <paramref name="owner"/> holds.</summary>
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

        /// <summary>The icon shown over <paramref name="handle"/>, which the screen-icon pass draws.</summary>
        public ScreenIcon GetScreenIcon(Handle handle)
        {
            return _screenIcons.TryGetValue(handle.stableIndex, out ScreenIcon icon) ? icon : ScreenIcon.NONE;
        }

        private void SetScreenIcon(ushort stableIndex, ScreenIcon icon)
        {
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

        /// <summary>
        /// Makes the possessed instance jump; false when the jump cannot start this frame, so the caller tries again.
        /// </summary>
        public bool TryDispatchPlayerJump(Handle handle, float impulse, Action onJumped)
        {
            ushort physicalIndex = World.lorrivex != null ? World.lorrivex.ResolveHandle(handle) : ushort.MaxValue;
            if (physicalIndex == ushort.MaxValue)
            {
                return false;
            }

            Shader.SetGlobalInt(Constants.jumpPhysicalIndexID, physicalIndex);
            Shader.SetGlobalFloat(Constants.jumpVelocityID, impulse);
            if (jumpShader != null)
            {
                jumpShader.Dispatch(jumpShader.FindKernel("PlayerJump"), 1, 1, 1);
            }

            onJumped?.Invoke();
            return true;
        }

        /// <summary>Sends each instance running away from <paramref name="point"/> at once; the walking is the GPU's.</summary>
        public void SetInstancesMoveAwayFromPointImmediate(Handle[] handles, Vector3 point)
        {
            if (moveAwayShader == null || handles == null || handles.Length == 0 || World.lorrivex == null)
            {
                return;
            }

            uint[] physicalIndices = new uint[handles.Length];
            for (int i = 0; i < handles.Length; i++)
            {
                physicalIndices[i] = World.lorrivex.ResolveHandle(handles[i]);
            }

            if (_moveAwayIndices == null || _moveAwayIndices.count < physicalIndices.Length)
            {
                _moveAwayIndices?.Release();
                _moveAwayIndices = new ComputeBuffer(physicalIndices.Length, sizeof(uint));
            }

            _moveAwayIndices.SetData(physicalIndices);
            int kernel = moveAwayShader.FindKernel("MoveAwayFromPoint");
            moveAwayShader.SetBuffer(kernel, Constants.lorrivexInstanceMatricesID, World.lorrivex.GetInstanceMatricesBuffer());
            moveAwayShader.SetBuffer(kernel, Constants.instanceIndicesID, _moveAwayIndices);
            moveAwayShader.SetInt(Constants.instanceCountID, physicalIndices.Length);
            moveAwayShader.SetVector(Constants.moveAwayFromPointID, point);
            moveAwayShader.Dispatch(kernel, (physicalIndices.Length + 63) / 64, 1, 1);
        }

        private void OnDestroy()
        {
            _moveAwayIndices?.Release();
        }
    }
}
