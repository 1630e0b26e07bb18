using System;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The terrain: one raw byte height per grid corner, and the effects texture (cull and mask per cell) that grass and
    /// digging write.
    /// </summary>
    public class Heightfield : MonoBehaviour
    {
        private const string IssueTitle = "World, the creature instance manager, and the start of a singleplayer game: the player's body, walking, looking and jumping";

        /// <summary>Raised when an effects texture pixel was written.</summary>
        public event Action<int2> OnEffectsTexturePixelChange;

        public RenderTexture EffectsTexture { get; private set; }

        public static byte WorldHeightToRawHeight(float worldY)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public float GetScaledHeight(int x, int z)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public byte GetRawHeight(int x, int z)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void SetRawHeight(int x, int z, byte height)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public float GetWorldHeightAtQuadCenter(int x, int z)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void SetEffectsTexturePixel(int x, int z, float cull, float mask)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Reads an effects pixel; <paramref name="callback"/> gets (success, cull, mask) once it is read back.</summary>
        public void GetEffectsTexturePixel(int x, int z, Action<bool, float, float> callback)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void BindToComputeShader(ComputeShader computeShader, int kernel)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void EnsureHeightfieldChunk(float worldX, float worldZ)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void CopyHeightTexture(Texture2D source)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void CopyEffectsTexture(Texture2D source)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
