/*
 * Holds a square grid of byte corner heights and two float effect layers centred on the world
 * origin, with the effects mirrored on the GPU in an RGHalf render texture. World corner
 * coordinates are shifted by HalfSize into row-major arrays; height reads clamp to the edge, while
 * writes and effect reads off the grid are dropped or flagged. Raycast clips the ray to the grid
 * in x and z, then walks quads nearest first and tests two triangles per quad. Effect writes
 * update the CPU arrays and copy one pixel to the GPU, while effect reads are answered from the
 * CPU arrays through a queue that Update drains on a later frame. Awake must run before any other
 * call, since it allocates the arrays and textures.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public class Heightfield : MonoBehaviour
    {
        /// <summary>World units per raw height step.</summary>
        private const float HeightScale = 0.25f;

        /// <summary>Corners per side; the full world spans -2048..2047.</summary>
        [SerializeField] private int size = 4096;

        /// <summary>
        /// Side of a square ground-collision chunk in world units; each chunk averages 17 × 17 =
        /// 289 corner heights.
        /// </summary>
        private const int GroundChunkSize = 16;

        /// <summary>
        /// Chunks that already got a ground box, so each is built at most once; a failed creation
        /// is not recorded, so a later call tries again.
        /// </summary>
        private readonly HashSet<int2> _groundChunks = new HashSet<int2>();
        /// <summary>
        /// Raw byte times HeightScale gives the world height, so raw 0..255 covers 0..63.75.
        /// </summary>
        private byte[] _heights;
        /// <summary>
        /// CPU copies of the red and green channels of EffectsTexture, so GetEffectsTexturePixel
        /// can answer without reading the GPU back.
        /// </summary>
        private float[] _effectsCull;
        private float[] _effectsMask;
        /// <summary>
        /// One-pixel staging texture that SetEffectsTexturePixel fills and copies into
        /// EffectsTexture.
        /// </summary>
        private Texture2D _effectsPixel;
        /// <summary>
        /// Pending effect-read callbacks, drained by Update.
        /// </summary>
        private readonly LaterFrameQueue _readbacks = new LaterFrameQueue();

        /// <summary>
        /// Raised after each on-grid SetEffectsTexturePixel with the corner's world coordinates;
        /// CopyEffectsTexture does not raise it.
        /// </summary>
        public event Action<int2> OnEffectsTexturePixelChange;

        /// <summary>The effects on the GPU (red cull, green mask), for the compute shaders.</summary>
        public RenderTexture EffectsTexture { get; private set; }

        private int HalfSize => size / 2;

        private void Awake()
        {
            // All three arrays share CornerIndex, so each must stay size * size long.
            _heights = new byte[size * size];
            _effectsCull = new float[size * size];
            _effectsMask = new float[size * size];
            // RGHalf holds the cull in red and the mask in green, the same format as the staging
            // pixel and the upload texture, so CopyTexture can copy between them.
            EffectsTexture = new RenderTexture(new RenderTextureDescriptor(size, size, RenderTextureFormat.RGHalf, 0)) { name = "Effects" };
            EffectsTexture.Create();
            _effectsPixel = new Texture2D(1, 1, TextureFormat.RGHalf, false);
        }

        private void Update()
        {
            // Runs queued effect reads that were requested on an earlier frame.
            _readbacks.RunDue();
        }

        private void OnDestroy()
        {
            EffectsTexture.Release();
            Destroy(_effectsPixel);
        }

        public static byte WorldHeightToRawHeight(float worldY)
        {
            // Divides by 0.25, rounds and clamps to a byte: 3.1 gives 12.4, stored as 12; -1 gives
            // 0.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(worldY / HeightScale), 0, 255);
        }

        public bool ContainsQuad(int x, int z)
        {
            // A quad at (x, z) uses corners x..x+1 and z..z+1, so the upper bound keeps the far
            // corner on the grid; with size 4096, x = 2046 is a quad and 2047 is not.
            return x >= -HalfSize && z >= -HalfSize && x < HalfSize - 1 && z < HalfSize - 1;
        }

        public float GetScaledHeight(int x, int z)
        {
            return GetRawHeight(x, z) * HeightScale;
        }

        public byte GetRawHeight(int x, int z)
        {
            // Out-of-range coordinates clamp to the nearest edge corner, so lookups past the
            // border repeat the edge height.
            return _heights[CornerIndex(Mathf.Clamp(x, -HalfSize, HalfSize - 1), Mathf.Clamp(z, -HalfSize, HalfSize - 1))];
        }

        public void SetRawHeight(int x, int z, byte height)
        {
            // Writes off the grid are ignored without an error.
            if (OnGrid(x, z))
            {
                _heights[CornerIndex(x, z)] = height;
            }
        }

        public float GetWorldHeightAtQuadCenter(int x, int z)
        {
            // Plain mean of the four corners, not the height on either triangle.
            return (GetScaledHeight(x, z) + GetScaledHeight(x + 1, z) + GetScaledHeight(x, z + 1) + GetScaledHeight(x + 1, z + 1)) * 0.25f;
        }

        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            float tMin = 0f;
            float tMax = maxDistance;
            // Clips the ray parameter to the grid's x and z extent (y is not clipped); a miss
            // means the ray never passes over the heightfield within maxDistance.
            if (!ClipToSlab(origin.x, direction.x, ref tMin, ref tMax) || !ClipToSlab(origin.z, direction.z, ref tMin, ref tMax))
            {
                return false;
            }

            // Walk the quads the ray crosses in x and z, nearest first.
            Vector3 start = origin + direction * tMin;
            // The clamp keeps the start on a real quad when the entry point lies on the max edge,
            // where the floor would give the last corner, which has no quad.
            int x = Mathf.Clamp(Mathf.FloorToInt(start.x), -HalfSize, HalfSize - 2);
            int z = Mathf.Clamp(Mathf.FloorToInt(start.z), -HalfSize, HalfSize - 2);
            int stepX = direction.x > 0f ? 1 : -1;
            int stepZ = direction.z > 0f ? 1 : -1;
            // Ray parameter needed to cross one unit in x; infinite for a ray parallel to x, so
            // that axis never steps.
            float tDeltaX = direction.x != 0f ? Mathf.Abs(1f / direction.x) : float.PositiveInfinity;
            float tDeltaZ = direction.z != 0f ? Mathf.Abs(1f / direction.z) : float.PositiveInfinity;
            // Parameter at the first x grid line past the start; for start.x = 3.25 heading +x it
            // is tMin + 0.75 * tDeltaX.
            float tNextX = direction.x != 0f ? tMin + (direction.x > 0f ? x + 1 - start.x : start.x - x) * tDeltaX : float.PositiveInfinity;
            float tNextZ = direction.z != 0f ? tMin + (direction.z > 0f ? z + 1 - start.z : start.z - z) * tDeltaZ : float.PositiveInfinity;
            while (true)
            {
                // Each quad is tested against the full tMax, so the first quad on the walk with a
                // hit decides the result.
                if (RaycastQuad(x, z, origin, direction, tMax, out distance))
                {
                    return true;
                }

                // Steps along whichever axis reaches its next grid line first; on a tie z steps.
                if (tNextX < tNextZ)
                {
                    if (tNextX > tMax)
                    {
                        return false;
                    }

                    x += stepX;
                    tNextX += tDeltaX;
                }
                else
                {
                    if (tNextZ > tMax)
                    {
                        return false;
                    }

                    z += stepZ;
                    tNextZ += tDeltaZ;
                }

                // Stops once the walk leaves the grid's quads.
                if (!ContainsQuad(x, z))
                {
                    return false;
                }
            }
        }

        /// <summary>A cell whose cull is 0 or less is grass.</summary>
        public void SetEffectsTexturePixel(int x, int z, float cull, float mask)
        {
            if (!OnGrid(x, z))
            {
                return;
            }

            _effectsCull[CornerIndex(x, z)] = cull;
            _effectsMask[CornerIndex(x, z)] = mask;
            // The staging pixel is applied to the GPU, then copied into the texel offset by
            // HalfSize, the same mapping CornerIndex uses.
            _effectsPixel.SetPixel(0, 0, new Color(cull, mask, 0f));
            _effectsPixel.Apply();
            Graphics.CopyTexture(_effectsPixel, 0, 0, 0, 0, 1, 1, EffectsTexture, 0, 0, x + HalfSize, z + HalfSize);
            OnEffectsTexturePixelChange?.Invoke(new int2(x, z));
        }

        public void GetEffectsTexturePixel(int x, int z, Action<bool, float, float> callback)
        {
            // Values are captured now, so the callback sees the state at request time, not at
            // delivery.
            bool success = OnGrid(x, z);
            float cull = success ? _effectsCull[CornerIndex(x, z)] : 0f;
            float mask = success ? _effectsMask[CornerIndex(x, z)] : 0f;
            // The callback runs from Update on a later frame; an off-grid request still gets one,
            // with success false and zeros.
            _readbacks.Add(() => callback?.Invoke(success, cull, mask));
        }

        public void BindToComputeShader(ComputeShader computeShader, int kernel)
        {
            // Width and depth are both size and the minimum corner is -HalfSize, so shaders can
            // map a world corner to a texel as the CPU does.
            computeShader.SetTexture(kernel, Constants.heightfieldEffectsTexID, EffectsTexture);
            computeShader.SetInt(Constants.heightfieldMapWidthID, size);
            computeShader.SetInt(Constants.heightfieldMapDepthID, size);
            computeShader.SetInt(Constants.heightfieldMinXID, -HalfSize);
            computeShader.SetInt(Constants.heightfieldMinZID, -HalfSize);
        }

        public void EnsureHeightfieldChunk(float worldX, float worldZ)
        {
            // Floor keeps negative coordinates in the right chunk: worldX -1 gives chunk -1, not
            // 0.
            int chunkX = Mathf.FloorToInt(worldX / GroundChunkSize);
            int chunkZ = Mathf.FloorToInt(worldZ / GroundChunkSize);
            // With no physics manager nothing is built or recorded, so a later call can still
            // build the chunk.
            if (World.box3DManager == null || _groundChunks.Contains(new int2(chunkX, chunkZ)))
            {
                return;
            }

            float heightSum = 0f;
            // Inclusive bounds also sample the edge corners shared with neighbouring chunks.
            for (int z = 0; z <= GroundChunkSize; z++)
            {
                for (int x = 0; x <= GroundChunkSize; x++)
                {
                    heightSum += GetScaledHeight(chunkX * GroundChunkSize + x, chunkZ * GroundChunkSize + z);
                }
            }

            // Box height is the mean corner height, but at least one raw step (0.25), so a chunk
            // at height 0 still gets a box; all corners at raw 8 give 2.
            float top = Mathf.Max(HeightScale, heightSum / ((GroundChunkSize + 1) * (GroundChunkSize + 1)));
            // The box stands on y = 0 and rises to top; chunk (1, -1) is centred at x 24, z -8.
            Vector3 center = new Vector3((chunkX + 0.5f) * GroundChunkSize, top * 0.5f, (chunkZ + 0.5f) * GroundChunkSize);
            if (World.box3DManager.CreateGroundBox(center, new Vector3(GroundChunkSize, top, GroundChunkSize)))
            {
                _groundChunks.Add(new int2(chunkX, chunkZ));
            }
        }

        public void CopyHeightTexture(Texture2D source)
        {
            for (int z = -HalfSize; z < HalfSize; z++)
            {
                for (int x = -HalfSize; x < HalfSize; x++)
                {
                    // Reads only red, scaling 0..1 to 0..255 with rounding.
                    _heights[CornerIndex(x, z)] = (byte)Mathf.RoundToInt(Mathf.Clamp01(ReadPixel(source, x, z).r) * 255f);
                }
            }
        }

        public void CopyEffectsTexture(Texture2D source)
        {
            // A full-size upload texture lets the GPU copy happen in one call; it is destroyed at
            // the end.
            var upload = new Texture2D(size, size, TextureFormat.RGHalf, false);
            for (int z = -HalfSize; z < HalfSize; z++)
            {
                for (int x = -HalfSize; x < HalfSize; x++)
                {
                    Color pixel = ReadPixel(source, x, z);
                    _effectsCull[CornerIndex(x, z)] = pixel.r;
                    _effectsMask[CornerIndex(x, z)] = pixel.g;
                    upload.SetPixel(x + HalfSize, z + HalfSize, pixel);
                }
            }

            upload.Apply();
            // A whole-texture CopyTexture needs matching size and format, which the upload has by
            // construction.
            Graphics.CopyTexture(upload, EffectsTexture);
            Destroy(upload);
        }

        private bool ClipToSlab(float origin, float direction, ref float tMin, ref float tMax)
        {
            float min = -HalfSize;
            float max = HalfSize - 1;
            if (direction == 0f)
            {
                // A ray parallel to this axis can only hit if its origin already lies inside the
                // slab.
                return origin >= min && origin <= max && tMin <= tMax;
            }

            float t0 = (min - origin) / direction;
            float t1 = (max - origin) / direction;
            // Entry is the later of the two slab crossings and exit the earlier, each narrowed
            // against the range so far.
            tMin = Mathf.Max(tMin, Mathf.Min(t0, t1));
            tMax = Mathf.Min(tMax, Mathf.Max(t0, t1));
            return tMin <= tMax;
        }

        private bool RaycastQuad(int x, int z, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            // Corners take world x and z with scaled heights; the quad is split along the c00 to
            // c11 diagonal into two triangles.
            Vector3 c00 = new Vector3(x, GetScaledHeight(x, z), z);
            Vector3 c10 = new Vector3(x + 1, GetScaledHeight(x + 1, z), z);
            Vector3 c11 = new Vector3(x + 1, GetScaledHeight(x + 1, z + 1), z + 1);
            Vector3 c01 = new Vector3(x, GetScaledHeight(x, z + 1), z + 1);
            bool hitA = RaycastTriangle(origin, direction, c00, c10, c11, out float distanceA) && distanceA <= maxDistance;
            bool hitB = RaycastTriangle(origin, direction, c00, c11, c01, out float distanceB) && distanceB <= maxDistance;
            // Keeps the nearer hit when both triangles are hit within range.
            distance = hitA && (!hitB || distanceA <= distanceB) ? distanceA : distanceB;
            return hitA || hitB;
        }

        /// <summary>Ray against a triangle from either side (Moller-Trumbore); the distance is along the ray.</summary>
        private static bool RaycastTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            Vector3 p = Vector3.Cross(direction, edge2);
            float determinant = Vector3.Dot(edge1, p);
            // A near-zero determinant means the ray runs parallel to the triangle's plane; the
            // absolute value lets back faces hit as well.
            if (Mathf.Abs(determinant) < 1e-8f)
            {
                return false;
            }

            float inverse = 1f / determinant;
            Vector3 toOrigin = origin - a;
            // u and v are barycentric coordinates; the point is inside when both are non-negative
            // and they sum to at most 1.
            float u = Vector3.Dot(toOrigin, p) * inverse;
            if (u < 0f || u > 1f)
            {
                return false;
            }

            Vector3 q = Vector3.Cross(toOrigin, edge1);
            float v = Vector3.Dot(direction, q) * inverse;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }

            // Distance is measured in lengths of direction, so it is a world distance only for a
            // unit direction; a negative value means the triangle lies behind the origin.
            distance = Vector3.Dot(edge2, q) * inverse;
            return distance >= 0f;
        }

        private bool OnGrid(int x, int z)
        {
            // Unlike ContainsQuad, this accepts every corner, including the last row and column.
            return x >= -HalfSize && z >= -HalfSize && x < HalfSize && z < HalfSize;
        }

        private int CornerIndex(int x, int z)
        {
            // Row-major: corner (-HalfSize, -HalfSize) is index 0; with size 4096, corner (0, 0)
            // is 2048 * 4096 + 2048.
            return (z + HalfSize) * size + x + HalfSize;
        }

        private static Color ReadPixel(Texture2D source, int x, int z)
        {
            // World (0, 0) reads the source's centre texel, and coordinates past its edges clamp,
            // so a smaller source repeats its border.
            return source.GetPixel(
                Mathf.Clamp(x + source.width / 2, 0, source.width - 1),
                Mathf.Clamp(z + source.height / 2, 0, source.height - 1));
        }
    }
}
