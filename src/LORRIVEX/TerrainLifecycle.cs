/*
 * Ages the terrain once per overnight run with three compute-shader passes. Grass spread and then
 * wet/dry change run on the heightfield's effects texture, and evaporation runs on the water
 * manager's ledger texture. RunOvernight works only when the component is active, the shader and
 * all three kernels resolved in Awake, both textures exist at the same size, and the ledger was
 * prepared. It then increments the seed shared by the first two passes, dispatches all three, and
 * refreshes the water window, terrain meshes and prop chunks.
 */
using UnityEngine;

namespace LORRIVEX
{
    [DisallowMultipleComponent]
    public sealed class TerrainLifecycle : MonoBehaviour, IRunOvernight
    {
        /// <summary>
        /// Edge length of a thread group in DispatchMap's group count. Each group covers an 8×8
        /// block of texels.
        /// </summary>
        private const int ThreadsPerGroup = 8;

        [Range(0f, 1f)]
        [SerializeField] private float dryChance = 0.5f;
        [Range(0f, 1f)]
        [SerializeField] private float grassSpreadChance = 0.25f;
        [Min(0f)]
        [SerializeField] private float grassSpreadVertTolerance = 2f;
        [Range(0f, 1f)]
        [SerializeField] private float minWaterEvaporation = 0.05f;
        [SerializeField] private ComputeShader lifecycleComputeShader;

        private int dryWetKernel = -1;
        private int spreadGrassKernel = -1;
        private int evaporateWaterKernel = -1;
        /// <summary>
        /// Incremented before each run that reaches dispatch, so the first run uses 1. It is sent
        /// to the shader as an int, so values above int.MaxValue arrive negative.
        /// </summary>
        private uint overnightSeed;

        /// <summary>
        /// Kernels are looked up only once. A shader assigned after Awake leaves them at -1, and
        /// RunOvernight then does nothing.
        /// </summary>
        private void Awake()
        {
            dryWetKernel = FindKernel("DryWetCells");
            spreadGrassKernel = FindKernel("SpreadGrass");
            evaporateWaterKernel = FindKernel("EvaporateWater");
        }

        public void RunOvernight()
        {
            if (!isActiveAndEnabled
                || lifecycleComputeShader == null
                || dryWetKernel < 0
                || spreadGrassKernel < 0
                || evaporateWaterKernel < 0)
            {
                return;
            }

            Heightfield heightfield = World.heightfield;
            WaterManager waterManager = World.waterManager;
            RenderTexture effectsTexture = heightfield != null ? heightfield.EffectsTexture : null;
            RenderTexture waterLedger = waterManager != null ? waterManager.WaterLedgerTexture : null;
            // A missing texture, one not yet created, or two textures of different sizes skips the
            // whole night, and the seed is left unchanged.
            if (heightfield == null
                || effectsTexture == null
                || !effectsTexture.IsCreated()
                || waterLedger == null
                || !waterLedger.IsCreated()
                || effectsTexture.width != waterLedger.width
                || effectsTexture.height != waterLedger.height)
            {
                return;
            }

            // If the water manager cannot prepare its ledger, nothing is dispatched and the seed
            // stays the same.
            if (!waterManager.PrepareLedgerForOvernight())
            {
                return;
            }

            uint seed = ++overnightSeed;

            // Grass spread runs before wet/dry on the same effects texture, and both passes use
            // the same seed.
            DispatchGrassSpread(heightfield, effectsTexture, seed);
            DispatchDryWet(heightfield, effectsTexture, seed);
            DispatchWaterEvaporation(waterLedger);

            waterManager.RefreshSimulationWindowFromLedger();
            World.heightfieldMeshes?.RegenerateAllMeshes();
            World.propChunkManager?.FlushPendingChanges();
        }

        /// <summary>
        /// Returns -1 when the shader is missing or when Unity's FindKernel throws because no
        /// kernel has that name.
        /// </summary>
        private int FindKernel(string kernelName)
        {
            if (lifecycleComputeShader == null)
            {
                return -1;
            }

            try
            {
                return lifecycleComputeShader.FindKernel(kernelName);
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        private void DispatchDryWet(Heightfield heightfield, RenderTexture effectsTexture, uint seed)
        {
            int width = effectsTexture.width;
            int height = effectsTexture.height;

            heightfield.BindToComputeShader(lifecycleComputeShader, dryWetKernel);
            lifecycleComputeShader.SetTexture(dryWetKernel, Constants.effectsModifyTexID, effectsTexture);
            // Clamped to 0–1 before upload, whatever value the serialized field holds.
            lifecycleComputeShader.SetFloat(Constants.terrainLifecycleDryChanceID, Mathf.Clamp01(dryChance));
            lifecycleComputeShader.SetInt(Constants.terrainLifecycleSeedID, (int)seed);
            DispatchMap(dryWetKernel, width, height);
        }

        private void DispatchGrassSpread(Heightfield heightfield, RenderTexture effectsTexture, uint seed)
        {
            int width = effectsTexture.width;
            int height = effectsTexture.height;

            heightfield.BindToComputeShader(lifecycleComputeShader, spreadGrassKernel);
            lifecycleComputeShader.SetTexture(spreadGrassKernel, Constants.effectsModifyTexID, effectsTexture);
            lifecycleComputeShader.SetFloat(Constants.terrainLifecycleGrassSpreadChanceID, Mathf.Clamp01(grassSpreadChance));
            lifecycleComputeShader.SetFloat(Constants.terrainLifecycleGrassSpreadVertToleranceID, Mathf.Max(0f, grassSpreadVertTolerance));
            lifecycleComputeShader.SetInt(Constants.terrainLifecycleSeedID, (int)seed);
            DispatchMap(spreadGrassKernel, width, height);
        }

        private void DispatchWaterEvaporation(RenderTexture waterLedger)
        {
            int width = waterLedger.width;
            int height = waterLedger.height;

            // Evaporation does not bind the heightfield; it uses only the ledger texture and the
            // minimum evaporation amount.
            lifecycleComputeShader.SetTexture(evaporateWaterKernel, Constants.terrainLifecycleWaterLedgerID, waterLedger);
            lifecycleComputeShader.SetFloat(Constants.terrainLifecycleMinWaterEvaporationID, Mathf.Clamp01(minWaterEvaporation));
            DispatchMap(evaporateWaterKernel, width, height);
        }

        /// <summary>
        /// Uploads the size, with height sent under the depth ID, then dispatches a ceiling-divided
        /// grid. For example, a width of 1025 gives (1025 + 7) / 8 = 129 groups, which is 1032
        /// threads across.
        /// </summary>
        private void DispatchMap(int kernel, int width, int height)
        {
            lifecycleComputeShader.SetInt(Constants.effectsTextureWidthID, width);
            lifecycleComputeShader.SetInt(Constants.effectsTextureDepthID, height);
            lifecycleComputeShader.Dispatch(
                kernel,
                (width + ThreadsPerGroup - 1) / ThreadsPerGroup,
                (height + ThreadsPerGroup - 1) / ThreadsPerGroup,
                1);
        }
    }
}
