/*
 * Runs one global weather state: rain on or off, a random lightning loop and a random flash-flood
 * loop, plus the per-chunk roof data that the rain shader reads. A camera chunk listener reports
 * chunks entering and leaving view. Each visible chunk takes a dense slot. The slot's 64 roof
 * heights and two mask words are copied from the nav manager, packed into uints and marked dirty,
 * and LateUpdate or RenderForCamera uploads dirty slots to compute buffers before a procedural
 * rain draw. Starting or stopping rain also drives both loops, the ambience loop, cloud triangle
 * culling and a sky override. The three weather flags are saved to a world section and kept across
 * disable and enable; loaded flags apply at once if enabled, otherwise at the next OnEnable.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

using family;

namespace LORRIVEX {
    /// <summary>
    /// Only one instance may be active; OnEnable disables any second one. As an IRunOvernight
    /// participant it rerolls the rain each night.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WeatherManager : MonoBehaviour, IWorldSerializationParticipant, IRunOvernight {
        /// <summary>
        /// Roof cells per visible chunk. Every per-slot array offset and the rain draw count scale
        /// by this.
        /// </summary>
        private const int RoofCellsPerChunk = 64;
        /// <summary>
        /// 64 one-byte heights packed four per uint give 16 words per chunk.
        /// </summary>
        private const int PackedRoofWordsPerChunk = 16;
        /// <summary>
        /// Two 32-bit mask words per chunk, 64 bits in all, the same count as RoofCellsPerChunk.
        /// </summary>
        private const int RoofMaskWordsPerChunk = 2;
        /// <summary>
        /// Key under which the three weather flags are registered with the world serializer.
        /// </summary>
        private const string WorldSerializationSectionId = "weather.state";

        /// <summary>
        /// Set in OnEnable. OnDisable clears it only while it still points at this instance.
        /// </summary>
        public static WeatherManager ActiveInstance { get; private set; }

        [Header("Chunk Streaming")]
        [SerializeField] private CameraChunkChangeListener chunkChangeListener;
        /// <summary>
        /// Nightly rain chance used from day 4 on. RunOvernight clamps it to 0..1 when it reads it.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float rainyChance = 0.2f;
        [Header("Rain")]
        [SerializeField] private Material rainMaterial;
        /// <summary>
        /// Drops drawn per roof cell. For example, 10 visible chunks at 4 drops give 10 * 64 * 4 =
        /// 2560 drops.
        /// </summary>
        [Range(1, 8)]
        [SerializeField] private int dropsPerCell = 4;
        /// <summary>
        /// The rain volume reaches this far above the camera's Y.
        /// </summary>
        [Min(0.01f)]
        [SerializeField] private float rainTopDistance = 300f;
        /// <summary>
        /// The rain volume reaches this far below the camera, but RenderForCamera never lets its
        /// bottom go under Y 0.
        /// </summary>
        [Min(0.01f)]
        [SerializeField] private float rainBottomDistance;
        /// <summary>
        /// Sky override blended in when rain starts and replaced with null when it stops.
        /// </summary>
        [SerializeField] private SkyFrameOverride rainSkyOverride;
        [Min(0f)]
        [SerializeField] private float weatherBlendDuration = 1f;
        [Min(0f)]
        [SerializeField] private AudioSource weatherAmbienceLoop;
        /// <summary>
        /// Clip put on the loop when rain starts; if it is null, no ambience plays.
        /// </summary>
        [SerializeField] private AudioClip rainOutdoors;

        [Header("Flash Floods")]
        [SerializeField] private bool enableFlashFloods;
        [Min(0f)]
        [SerializeField] private float flashFloodMinInterval = 30f;
        [Min(0f)]
        [SerializeField] private float flashFloodMaxInterval = 60f;
        /// <summary>
        /// Water amount passed to SpawnWaterAtCell as a fraction of ushort.MaxValue, so 65535 gives
        /// 1.0 and 32767 gives about 0.5.
        /// </summary>
        [Range(0f, 65535f)]
        [SerializeField] private ushort flashFloodWaterSize = 65535;
        /// <summary>
        /// Number of random cells sampled per flood attempt; the highest one becomes the candidate.
        /// </summary>
        [Min(1f)]
        [SerializeField] private int flashFloodHeightSamples = 10;

        /// <summary>
        /// Thunder for strikes beyond lightningScareXZDist. It also serves close strikes when
        /// thunderClose is null.
        /// </summary>
        [SerializeField] private AudioGroup thunderDistant;
        /// <summary>
        /// Thunder for strikes within lightningScareXZDist of the origin.
        /// </summary>
        [SerializeField] private AudioGroup thunderClose;

        [Header("Lightning")]
        [Min(0f)]
        [SerializeField] private float minLightningInterval = 5.0f;
        [Min(0f)]
        [SerializeField] private float maxLightningInterval = 10.0f;
        /// <summary>
        /// Rolled after every strike for another one at once, and re-rolled after each follow-up.
        /// For example, 0.5 gives on average one extra strike per sequence.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float chanceForConsecutiveLightning = 0.5f;
        /// <summary>
        /// Horizontal step from the previous strike to a follow-up, taken in a random direction.
        /// </summary>
        [Min(0f)]
        [SerializeField] private float consecutiveLightningDistanceOffset = 30f;
        /// <summary>
        /// Random strike length in seconds, over which the ambient flicker runs.
        /// </summary>
        [Min(0f)]
        [SerializeField] private float minLightningDuration = 0.2f;
        [Min(0f)]
        [SerializeField] private float maxLightningDuration = 0.8f;
        /// <summary>
        /// Radius of the disc around the camera, at cloud height, where strikes land. Follow-ups
        /// that step outside it are clamped back to its rim.
        /// </summary>
        [Min(0f)]
        [SerializeField] private float maxLightningXZDistance = 200f;
        /// <summary>
        /// Size range published through LightningSize while a strike runs; ClearLightningState
        /// resets it to 1.
        /// </summary>
        [Min(0f)]
        [SerializeField] private float minLightningSize = 40f;
        [Min(0f)]
        [SerializeField] private float maxLightningSize = 100f;
        /// <summary>
        /// Rate at which Perlin noise is sampled over elapsed time, which shapes the flicker.
        /// </summary>
        [Min(0f)]
        [SerializeField] private float lightningNoiseFrequency = 8f;
        [Min(0f)]
        [SerializeField] private float lightningNoiseAmplitude = 1f;
        /// <summary>
        /// HDR colour added to ambient light, scaled by the noise intensity and by closeness.
        /// </summary>
        [ColorUsage(true, true)]
        [SerializeField] private Color lightningAmbientAdd = Color.white;
        /// <summary>
        /// XZ radius counted as close. Strikes inside it brighten the ambient light, choose close
        /// thunder and startle children. It also widens the thunder's max audible distance.
        /// </summary>
        [Min(0f)]
        [SerializeField] private float lightningScareXZDist = 100f;

        /// <summary>
        /// Whether the lightning loop should keep running. Each frame of a strike and each
        /// follow-up roll checks it.
        /// </summary>
        private bool enableLightning;
        /// <summary>
        /// Maps a packed chunk key to its slot in [0, visibleChunkCount). Swap-remove keeps the
        /// slots dense.
        /// </summary>
        private readonly Dictionary<uint, int> slotByChunk = new Dictionary<uint, int>();
        /// <summary>
        /// Inverse of slotByChunk. It is also uploaded so the shader knows which chunk each slot
        /// holds.
        /// </summary>
        private uint[] chunkIndicesBySlot;
        /// <summary>
        /// Slots whose packed data changed since the last upload.
        /// </summary>
        private bool[] dirtySlots;
        /// <summary>
        /// Unpacked roof heights, 64 bytes per slot, filled by the nav manager.
        /// </summary>
        private byte[] roofHeights;
        /// <summary>
        /// GPU copy of roofHeights, four bytes per uint with the lowest-index byte in the low bits.
        /// </summary>
        private uint[] packedRoofHeights;
        /// <summary>
        /// Two mask words per slot, as returned by CopyRainRoofData.
        /// </summary>
        private uint[] roofMasks;
        private int visibleChunkCount;
        /// <summary>
        /// Slot count that the arrays and buffers were built for. ReleaseBuffers zeroes it so
        /// EnsureCapacity rebuilds.
        /// </summary>
        private int chunkCapacity;

        private ComputeBuffer roofHeightBuffer;
        private ComputeBuffer roofMaskBuffer;
        private ComputeBuffer chunkIndexBuffer;
        private MaterialPropertyBlock materialProperties;
        /// <summary>
        /// Makes OnDisable unsubscribe only after a successful Subscribe.
        /// </summary>
        private bool subscribed;
        private bool isRaining;
        /// <summary>
        /// Volume that fades in return to. It comes from the source in Awake, or stays 1 if there
        /// is no source.
        /// </summary>
        private float weatherAmbienceTargetVolume = 1f;
        private Coroutine weatherAmbienceFadeCoroutine;
        private Coroutine lightningCoroutine;
        private Coroutine flashFloodCoroutine;
        /// <summary>
        /// True only during AnimateLightning's flicker; read through IsLightningActive.
        /// </summary>
        private bool isLightningActive;
        private Vector3 lightningWorldPosition;
        private float lightningIntensity;
        private float lightningSize = 1f;
        /// <summary>
        /// Flags captured in OnDisable and replayed with blending on the next OnEnable.
        /// </summary>
        private bool hasDisabledState;
        private ActiveWeatherState disabledState;
        /// <summary>
        /// Flags read from a save while disabled. They win over disabledState and apply instantly
        /// on enable.
        /// </summary>
        private bool hasPendingSerializedState;
        private ActiveWeatherState pendingState;

        public int VisibleChunkCount
        {
            get { return visibleChunkCount; }
        }

        public int WaterDropletCount
        {
            // Equals the instance count RenderForCamera draws, whether or not it is raining.
            get { return visibleChunkCount * RoofCellsPerChunk * dropsPerCell; }
        }

        public bool IsRaining
        {
            get { return isRaining; }
        }
        public bool IsLightningEnabled => enableLightning;
        public bool IsFlashFloodsEnabled => enableFlashFloods;
        public bool IsLightningActive => isLightningActive;
        public Vector3 LightningWorldPosition => lightningWorldPosition;
        public float LightningIntensity => lightningIntensity;
        public float LightningSize => lightningSize;

        /// <summary>
        /// The three flags that are saved, restored after disable and applied by ApplyActiveState.
        /// </summary>
        private struct ActiveWeatherState
        {
            public ActiveWeatherState(bool isRaining, bool enableLightning, bool enableFlashFloods)
            {
                this.isRaining = isRaining;
                this.enableLightning = enableLightning;
                this.enableFlashFloods = enableFlashFloods;
            }

            public bool isRaining;
            public bool enableLightning;
            public bool enableFlashFloods;
        }

        /// <summary>
        /// Silences the ambience source at startup, so it only sounds once rain fades it in.
        /// </summary>
        private void Awake()
        {
            if (weatherAmbienceLoop != null) {
                weatherAmbienceTargetVolume = weatherAmbienceLoop.volume;
                weatherAmbienceLoop.playOnAwake = false;
                weatherAmbienceLoop.Stop();
                weatherAmbienceLoop.volume = 0f;
            }
        }

        /// <summary>
        /// Editor-time clamping so every max is at least its min. A wrong chunk size is only logged
        /// here; ValidateConfiguration enforces it.
        /// </summary>
        private void OnValidate()
        {
            if (chunkChangeListener != null && chunkChangeListener.chunkSize != 8)
            Debug.LogError($"[{nameof(WeatherManager)}] " +
                $"{nameof(CameraChunkChangeListener)}.{nameof(CameraChunkChangeListener.chunkSize)} must be 8.",
                this);

            maxLightningInterval = Mathf.Max(minLightningInterval, maxLightningInterval);
            maxLightningDuration = Mathf.Max(minLightningDuration, maxLightningDuration);
            maxLightningSize = Mathf.Max(minLightningSize, maxLightningSize);
            lightningScareXZDist = Mathf.Max(0f, lightningScareXZDist);
            flashFloodMaxInterval = Mathf.Max(flashFloodMinInterval, flashFloodMaxInterval);
            flashFloodHeightSamples = Mathf.Max(1, flashFloodHeightSamples);
        }

        /// <summary>
        /// The order is: claim the singleton, validate, allocate, subscribe, then restore the
        /// weather. Allocation comes before subscribing because the visibility callbacks write into
        /// the slot arrays.
        /// </summary>
        private void OnEnable()
        {
            if (ActiveInstance != null && ActiveInstance != this) {
                Debug.LogError($"[{nameof(WeatherManager)}] Only one active {nameof(WeatherManager)} instance is supported.",
                    this);
                // A duplicate instance turns itself off and leaves the existing ActiveInstance
                // untouched.
                enabled = false;
                return;
            }

            ActiveInstance = this;
            // ActiveInstance is already set here, so when validation fails, the OnDisable
            // triggered by enabled = false clears it again.
            if (!ValidateConfiguration()) {
                enabled = false;
                return;
            }

            EnsureCapacity();
            chunkChangeListener.Subscribe(OnChunkBecameVisible, OnChunkBecameInvisible);
            subscribed = true;
            LORRIVEX.World.navManager.onRainRoofHeightsChanged += OnRainRoofHeightsChanged;

            // Restore priority: loaded state instantly, then the disable snapshot with blending,
            // then the inspector flags.
            if (hasPendingSerializedState) {
                ApplyActiveState(pendingState, true);
                hasPendingSerializedState = false;
                hasDisabledState = false;
            } else if (hasDisabledState) {
                ApplyActiveState(disabledState, false);
                hasDisabledState = false;
            } else {
                // Fresh enable: both loops start only if their inspector flags are set, and rain
                // itself stays off.
                if (enableLightning)
                    StartLightning();
                if (enableFlashFloods)
                    StartFlashFloods();
            }
        }

        /// <summary>
        /// Keeps the flags for the next OnEnable and tears down audio, subscriptions, buffers and
        /// slots.
        /// </summary>
        private void OnDisable()
        {
            // The snapshot comes first because StopRain and the Stop calls below clear the flags.
            hasDisabledState = true;
            disabledState = new ActiveWeatherState(isRaining, enableLightning, enableFlashFloods);
            // StopRain already stops both loops; when it is not raining, they are stopped
            // directly.
            if (isRaining)
                StopRain(instant: false);
            else {
                StopLightningCoroutine();
                StopFlashFloodCoroutine();
            }
            // Stops the sound at once, cancelling the fade that StopRain may have just started.
            StopWeatherAmbience();
            if (subscribed && chunkChangeListener != null) {
                chunkChangeListener.Unsubscribe(OnChunkBecameVisible, OnChunkBecameInvisible);
            }

            subscribed = false;
            if (LORRIVEX.World.navManager != null) LORRIVEX.World.navManager.onRainRoofHeightsChanged -= OnRainRoofHeightsChanged;
            ReleaseBuffers();
            // Slot data is forgotten; only chunks reported visible after the next enable get slots
            // again.
            slotByChunk.Clear();
            visibleChunkCount = 0;
            if (ActiveInstance == this)
                ActiveInstance = null;
        }

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null)
                return;
            // The section is written by SaveWorldSerialization and read back by
            // LoadWorldSerialization.
            serializer.Register(
                WorldSerializationSectionId,
                this,
                70,
                SaveWorldSerialization,
                LoadWorldSerialization);
        }

        /// <summary>
        /// Writes a three-letter magic tag followed by three bools. It is an iterator only to match
        /// the serializer's signature and finishes in one step.
        /// </summary>
        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanWrite) {
                throw new System.ArgumentException("A writable stream is required.", nameof(stream));
            }

            // Pending loaded state, then the disable snapshot, then the live flags. A save taken
            // while disabled therefore keeps what the next enable will restore.
            ActiveWeatherState state = hasPendingSerializedState
                ? pendingState
                : hasDisabledState
                ? disabledState
                : new ActiveWeatherState(isRaining, enableLightning, enableFlashFloods);
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
                Tools.WriteSerializationMagic(writer, 'W', 'T', 'H');
                writer.Write(state.isRaining);
                writer.Write(state.enableLightning);
                writer.Write(state.enableFlashFloods);
            }

            yield break;
        }

        /// <summary>
        /// Reads the layout SaveWorldSerialization writes and rejects any extra bytes. It applies
        /// the flags at once when enabled, otherwise leaves them pending for OnEnable.
        /// </summary>
        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanRead) {
                throw new System.ArgumentException("A readable stream is required.", nameof(stream));
            }

            using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
                Tools.ReadSerializationMagic(reader, stream, 'W', 'T', 'H', "weather section");
                ActiveWeatherState state = new ActiveWeatherState(
                    reader.ReadBoolean(),
                    reader.ReadBoolean(),
                    reader.ReadBoolean());
                // The section must end exactly after the three bools; anything left over throws
                // InvalidDataException.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Weather section contains trailing data.");

                pendingState = state;
                hasPendingSerializedState = true;
                if (isActiveAndEnabled) {
                    ApplyActiveState(pendingState, true);
                    hasPendingSerializedState = false;
                }
            }

            yield break;
        }

        /// <summary>
        /// Order matters: StartRain starts both loops and StopRain stops them, so the later
        /// lightning and flood lines set the final flags. For example, rain true with lightning
        /// false ends with rain falling and no lightning.
        /// </summary>
        private void ApplyActiveState(ActiveWeatherState state, bool instant)
        {
            if (state.isRaining)
                StartRain(instant);
            else
                StopRain(instant);

            if (state.enableLightning)
                StartLightning();
            else
                StopLightning();

            if (state.enableFlashFloods)
                StartFlashFloods();
            else
                StopFlashFloods();
        }

        /// <summary>
        /// Repeated calls while raining only make sure both loops run. The first call turns off
        /// cloud triangle culling, starts the ambience, blends in the sky override and starts the
        /// loops.
        /// </summary>
        public void StartRain(bool instant = false)
        {
            if (isRaining) {
                StartLightning();
                StartFlashFloods();
                return;
            }

            isRaining = true;
            float blendDuration = instant ? 0f : weatherBlendDuration;
            family.CloudManager.ActiveInstance?.SetCloudTriCullEnabled(false);
            StartWeatherAmbience(blendDuration);
            LORRIVEX.World.skyManager?.SetActiveSkyFrameOverride(rainSkyOverride, blendDuration);
            StartLightning();
            StartFlashFloods();
        }

        /// <summary>
        /// Runs even when not raining, so it always stops both loops and fades out any ambience.
        /// </summary>
        public void StopRain(bool instant = false)
        {
            isRaining = false;
            float blendDuration = instant ? 0f : weatherBlendDuration;
            StopLightning();
            StopFlashFloods();
            // With an ambience source, StopWeatherAmbience turns culling back on once the fade
            // reaches zero; without one, it is done here.
            if (weatherAmbienceLoop == null)
                family.CloudManager.ActiveInstance?.SetCloudTriCullEnabled(true);
            FadeWeatherAmbience(0f, blendDuration);
            LORRIVEX.World.skyManager?.SetActiveSkyFrameOverride(null, blendDuration);
        }

        /// <summary>
        /// Before day 3, or with no day manager, rain is stopped. Day 3 always rains. From day 4 it
        /// rains with rainyChance, for example about one night in five at 0.2, and otherwise stops.
        /// </summary>
        public void RunOvernight()
        {
            DayManager dayManager = LORRIVEX.World.dayManager;
            if (dayManager == null || dayManager.Day < 3) {
                if (isRaining)
                    StopRain(instant: false);
                return;
            }

            if (dayManager.Day == 3
                || Random.value < Mathf.Clamp01(rainyChance)) {
                StartRain();
            } else if (isRaining) {
                StopRain();
            }
        }

        /// <summary>
        /// Restarts the loop if needed and fades from its current volume up to the stored target.
        /// </summary>
        private void StartWeatherAmbience(float blendDuration)
        {
            if (weatherAmbienceLoop == null || rainOutdoors == null)
                return;

            if (weatherAmbienceLoop.clip != rainOutdoors)
                weatherAmbienceLoop.clip = rainOutdoors;
            weatherAmbienceLoop.loop = true;
            if (!weatherAmbienceLoop.isPlaying)
                weatherAmbienceLoop.Play();
            FadeWeatherAmbience(weatherAmbienceTargetVolume, blendDuration);
        }

        /// <summary>
        /// Replaces any running fade. StartCoroutine needs an active GameObject, hence the early
        /// return, which leaves the volume unchanged.
        /// </summary>
        private void FadeWeatherAmbience(float targetVolume, float duration)
        {
            if (weatherAmbienceLoop == null || !gameObject.activeInHierarchy)
                return;
            if (weatherAmbienceFadeCoroutine != null)
                StopCoroutine(weatherAmbienceFadeCoroutine);
            weatherAmbienceFadeCoroutine =
                StartCoroutine(FadeWeatherAmbienceCoroutine(targetVolume, Mathf.Max(0f, duration)));
        }

        /// <summary>
        /// Lerps from the volume at start toward the target over the duration; for example, 1
        /// second at 60 fps takes about 60 steps. A fade to zero ends through StopWeatherAmbience.
        /// </summary>
        private IEnumerator FadeWeatherAmbienceCoroutine(float targetVolume, float duration)
        {
            float startingVolume = weatherAmbienceLoop.volume;
            if (duration <= 0f) {
                weatherAmbienceLoop.volume = targetVolume;
            } else {
                float elapsed = 0f;
                while (elapsed < duration) {
                    elapsed += Time.deltaTime;
                    weatherAmbienceLoop.volume = Mathf.Lerp(startingVolume, targetVolume, Mathf.Clamp01(elapsed / duration));
                    yield return null;
                }
                weatherAmbienceLoop.volume = targetVolume;
            }

            // Reaching silence stops the source and turns cloud culling back on; otherwise only
            // the handle is cleared.
            if (Mathf.Approximately(targetVolume, 0f))
                StopWeatherAmbience();
            else
                weatherAmbienceFadeCoroutine = null;
        }

        /// <summary>
        /// Immediate silence that cancels any fade and stops the source at volume 0.
        /// </summary>
        private void StopWeatherAmbience()
        {
            if (weatherAmbienceFadeCoroutine != null) {
                StopCoroutine(weatherAmbienceFadeCoroutine);
                weatherAmbienceFadeCoroutine = null;
            }
            if (weatherAmbienceLoop == null)
                return;
            weatherAmbienceLoop.Stop();
            weatherAmbienceLoop.volume = 0f;
            family.CloudManager.ActiveInstance?.SetCloudTriCullEnabled(true);
        }

        /// <summary>
        /// Idempotent: the flag is set on each call, but only one loop is started.
        /// </summary>
        public void StartLightning()
        {
            enableLightning = true;
            if (lightningCoroutine == null)
                lightningCoroutine = StartCoroutine(LightningLoop());
        }

        public void StopLightning()
        {
            enableLightning = false;
            StopLightningCoroutine();
        }

        /// <summary>
        /// Idempotent like StartLightning: one flood loop at most.
        /// </summary>
        public void StartFlashFloods()
        {
            enableFlashFloods = true;
            if (flashFloodCoroutine == null)
                flashFloodCoroutine = StartCoroutine(FlashFloodLoop());
        }

        public void StopFlashFloods()
        {
            enableFlashFloods = false;
            StopFlashFloodCoroutine();
        }

        /// <summary>
        /// Flushes roof changes made during Update and the chunk callbacks before rendering.
        /// </summary>
        private void LateUpdate()
        {
            UploadDirtySlots();
        }

        /// <summary>
        /// Clearing the state as well resets ambient light that a strike cut off mid-flicker left
        /// behind.
        /// </summary>
        private void StopLightningCoroutine()
        {
            if (lightningCoroutine != null) {
                StopCoroutine(lightningCoroutine);
                lightningCoroutine = null;
            }

            ClearLightningState();
        }

        private void StopFlashFloodCoroutine()
        {
            if (flashFloodCoroutine != null) {
                StopCoroutine(flashFloodCoroutine);
                flashFloodCoroutine = null;
            }
        }

        /// <summary>
        /// Waits a random interval, then tries one flood, until the flag is cleared. The flag is
        /// rechecked after the wait so a cleared flag skips the attempt.
        /// </summary>
        private IEnumerator FlashFloodLoop()
        {
            while (enableFlashFloods) {
                float delay = Random.Range(flashFloodMinInterval, flashFloodMaxInterval);
                yield return new WaitForSeconds(delay);
                if (!enableFlashFloods)
                    break;

                TryStartFlashFlood();
            }

            flashFloodCoroutine = null;
        }

        /// <summary>
        /// Picks the highest of N random cells inside the water window. It then refuses if any cell
        /// from that floor height up to 256 in the column is walkable, and otherwise asks the water
        /// manager to spawn water there. Returns false whenever a world manager is missing.
        /// </summary>
        private bool TryStartFlashFlood()
        {
            WaterManager water = LORRIVEX.World.waterManager;
            LORRIVEX.Heightfield heightfield = LORRIVEX.World.heightfield;
            NavManager navManager = LORRIVEX.World.navManager;
            if (water == null || heightfield == null || navManager == null
                || !water.TryGetWaterWindowBounds(out int minX, out int minZ, out int maxX, out int maxZ)) {
                return false;
            }

            // Starting at float.MinValue lets the first sample always win.
            float highestHeight = float.MinValue;
            Vector2Int cellPosition = default;
            int sampleCount = Mathf.Max(1, flashFloodHeightSamples);
            for (int i = 0; i < sampleCount; i++) {
                // The int overload of Random.Range excludes its upper bound, so maxX and maxZ
                // themselves are never picked.
                int x = Random.Range(minX, maxX);
                int z = Random.Range(minZ, maxZ);
                float height = heightfield.GetScaledHeight(x, z);
                if (height <= highestHeight)
                    continue;

                highestHeight = height;
                cellPosition = new Vector2Int(x, z);
            }

            // Clamped into 0..255 for the column scan; for example, height 12.7 starts the scan at
            // y 12.
            int floorY = Mathf.Clamp(Mathf.FloorToInt(highestHeight), 0, 255);
            bool hasWalkableCell = false;
            for (int y = floorY; y <= 255; y++) {
                Vector3Int cell = new Vector3Int(cellPosition.x, y, cellPosition.y);
                if (navManager.IsWalkableNavPrevent(cell + Vector3Int.up))
                    return false;
                if (navManager.IsWalkableNavPrevent(cell))
                    hasWalkableCell = true;
            }
            if (hasWalkableCell)
                return false;
            if (!water.SpawnWaterAtCell(cellPosition, flashFloodWaterSize / (float)ushort.MaxValue))
                return false;

            // Scene-view marker of the flood origin, visible for 5 seconds.
            Vector3 startOffset = new Vector3(cellPosition.x + 0.5f, highestHeight, cellPosition.y + 0.5f);
            Debug.DrawLine(startOffset, startOffset + (Vector3.up * 300f), Color.red, 5f);
            return true;
        }

        /// <summary>
        /// Each sequence is one random strike near the camera, then chained follow-ups while the
        /// chance roll passes.
        /// </summary>
        private IEnumerator LightningLoop()
        {
            while (enableLightning) {
                float delay = Random.Range(minLightningInterval, maxLightningInterval);
                yield return new WaitForSeconds(delay);
                if (!enableLightning)
                    break;

                Vector3 position = GetRandomLightningPosition();
                yield return AnimateLightning(position);
                while (enableLightning && Random.value < chanceForConsecutiveLightning) {
                    position = GetConsecutiveLightningPosition(position);
                    yield return AnimateLightning(position);
                }
            }

            // Reached only when the flag is cleared between strikes; StopCoroutine skips it, which
            // is why StopLightningCoroutine clears the state itself.
            lightningCoroutine = null;
            ClearLightningState();
        }

        /// <summary>
        /// Picks a duration and size and schedules the thunder. It then flickers the ambient light
        /// with Perlin noise each frame until the duration ends or lightning is disabled.
        /// </summary>
        private IEnumerator AnimateLightning(Vector3 position)
        {
            float duration = Random.Range(minLightningDuration, maxLightningDuration);
            lightningSize = Random.Range(minLightningSize, maxLightningSize);
            // A random noise row gives each strike its own flicker pattern.
            float noiseSeed = Random.Range(0f, 1000f);
            float elapsed = 0f;
            float thunderDelay = 0f;
            float thunderMinDistance = 0f;
            float thunderMaxDistance = 0f;
            bool hasThunder = (thunderDistant != null || thunderClose != null);

            lightningWorldPosition = position;
            isLightningActive = true;

            if (hasThunder) {
                // The delay is the camera-to-strike distance divided by 343; for example, 686
                // units gives 2 seconds. The min audible distance is the strike height, and the
                // max adds lightningScareXZDist.
                float distanceToSpawn = GetLightningAudioDistance(position);
                thunderDelay = distanceToSpawn / 343f;
                thunderMinDistance = Mathf.Max(0f, position.y);
                thunderMaxDistance = thunderMinDistance + lightningScareXZDist;
                // This coroutine is not stored, so it runs independently of this strike and of
                // StopLightning.
                StartCoroutine(PlayDelayedThunder(position, thunderDelay, thunderMinDistance, thunderMaxDistance));
            }

            while (elapsed < duration && enableLightning) {
                float raw = Mathf.PerlinNoise(noiseSeed, elapsed * lightningNoiseFrequency);
                lightningIntensity = raw * lightningNoiseAmplitude;
                ApplyLightningAmbient(position, lightningIntensity);
                elapsed += Time.deltaTime;
                yield return null;
            }

            ClearLightningState();
        }

        /// <summary>
        /// Closeness is measured after the delay against the current origin, so camera movement
        /// during the wait can change the result.
        /// </summary>
        private IEnumerator PlayDelayedThunder(Vector3 position, float delay, float minDistance, float maxDistance)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            bool isClose = GetLightningDistanceXZ(position) <= lightningScareXZDist;
            AudioGroup thunderGroup = (isClose && thunderClose != null) ? thunderClose : thunderDistant;
            if (isClose)
                LORRIVEX.World.commandService?.StartleChildren(lightningScareXZDist);
            if (thunderGroup != null)
                LORRIVEX.World.soundManager?.PlayAudioGroup(position, thunderGroup, maxDistance, minDistance);
        }

        /// <summary>
        /// Uniform point in a disc of radius maxLightningXZDistance around the origin, at cloud
        /// height when a cloud manager exists.
        /// </summary>
        private Vector3 GetRandomLightningPosition()
        {
            Vector3 origin = GetLightningOrigin();
            Vector2 circle = Random.insideUnitCircle * maxLightningXZDistance;
            return new Vector3(
                origin.x + circle.x,
                origin.y,
                origin.z + circle.y);
        }

        /// <summary>
        /// Steps a fixed distance from the previous strike and keeps its height. A point outside
        /// the disc is pulled to the rim on the same bearing; for example, with radius 200, a point
        /// 230 away lands 200 away.
        /// </summary>
        private Vector3 GetConsecutiveLightningPosition(Vector3 previousPosition)
        {
            Vector3 origin = GetLightningOrigin();
            Vector2 direction = Random.insideUnitCircle.normalized;
            // Normalizing a zero-length vector yields zero, so the step falls back to a fixed
            // direction.
            if (direction.sqrMagnitude <= 0.0001f)
                direction = Vector2.right;

            Vector3 position = previousPosition;
            position.x += direction.x * consecutiveLightningDistanceOffset;
            position.z += direction.y * consecutiveLightningDistanceOffset;

            Vector2 fromOrigin = new Vector2(position.x - origin.x, position.z - origin.z);
            float maxDistance = Mathf.Max(0f, maxLightningXZDistance);
            if (fromOrigin.sqrMagnitude > maxDistance * maxDistance) {
                fromOrigin = fromOrigin.normalized * maxDistance;
                position.x = origin.x + fromOrigin.x;
                position.z = origin.z + fromOrigin.y;
            }

            return position;
        }

        /// <summary>
        /// Camera position, or this transform when there is no main camera, with Y replaced by the
        /// cloud height when clouds exist.
        /// </summary>
        private Vector3 GetLightningOrigin()
        {
            Camera camera = Camera.main;
            Vector3 origin = camera != null ? camera.transform.position : transform.position;
            if (family.CloudManager.ActiveInstance != null)
                origin.y = family.CloudManager.ActiveInstance.CloudHeight;
            return origin;
        }

        /// <summary>
        /// Full 3D distance from the camera, not from cloud height, so a strike straight overhead
        /// still has a thunder delay.
        /// </summary>
        private float GetLightningAudioDistance(Vector3 position)
        {
            Camera camera = Camera.main;
            Vector3 origin = camera != null ? camera.transform.position : transform.position;
            return Vector3.Distance(origin, position);
        }

        private float GetLightningDistanceXZ(Vector3 position)
        {
            Vector3 origin = GetLightningOrigin();
            float dx = position.x - origin.x;
            float dz = position.z - origin.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Inside the scare radius the scale runs from 0.5 at the edge to 1 at the origin; beyond
        /// it the ambient light gets no add. For example, distance 50 of 100 gives closeness 0.5
        /// and scale 0.75.
        /// </summary>
        private void ApplyLightningAmbient(Vector3 position, float intensity)
        {
            float distance = GetLightningDistanceXZ(position);
            float distanceScale = 0f;
            if (distance <= lightningScareXZDist) {
                float closeness = Mathf.InverseLerp(lightningScareXZDist, 0f, distance);
                distanceScale = Mathf.Lerp(0.5f, 1f, closeness);
            }

            SetLightningAmbient(lightningAmbientAdd * (distanceScale * intensity));
        }

        /// <summary>
        /// Resets the published strike values and removes the ambient add.
        /// </summary>
        private void ClearLightningState()
        {
            isLightningActive = false;
            lightningIntensity = 0f;
            lightningSize = 1f;
            SetLightningAmbient(Color.black);
        }

        /// <summary>
        /// Without a sky manager instance, the static colour is written instead.
        /// </summary>
        private static void SetLightningAmbient(Color addColor)
        {
            SkyManager skyManager = LORRIVEX.World.skyManager;
            if (skyManager != null)
                skyManager.SetAmbientAddColor(addColor);
            else
                SkyManager.ambientAddColor = addColor;
        }

        /// <summary>
        /// Checks that the listener is present with chunk size 8 and that a rain material is set,
        /// logging the first problem found.
        /// </summary>
        private bool ValidateConfiguration()
        {
            if (chunkChangeListener == null) {
                Debug.LogError($"[{nameof(WeatherManager)}] A {nameof(CameraChunkChangeListener)} is required.", this);
                return false;
            }

            if (chunkChangeListener.chunkSize != 8) {
                Debug.LogError($"[{nameof(WeatherManager)}] " +
                    $"{nameof(CameraChunkChangeListener)}.{nameof(CameraChunkChangeListener.chunkSize)} must be 8.",
                    this);
                return false;
            }

            if (rainMaterial == null) {
                Debug.LogError($"[{nameof(WeatherManager)}] A rain material is required.", this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds all CPU arrays and GPU buffers for the listener's MaxChunkCount, at least 1. It
        /// runs in OnEnable after OnDisable cleared the slot map, so a rebuild drops no live slots.
        /// </summary>
        private void EnsureCapacity()
        {
            int required = Mathf.Max(1, chunkChangeListener.MaxChunkCount);
            if (required == chunkCapacity && roofHeightBuffer != null)
                return;

            ReleaseBuffers();
            chunkCapacity = required;
            chunkIndicesBySlot = new uint[chunkCapacity];
            dirtySlots = new bool[chunkCapacity];
            roofHeights = new byte[chunkCapacity * RoofCellsPerChunk];
            packedRoofHeights = new uint[chunkCapacity * PackedRoofWordsPerChunk];
            roofMasks = new uint[chunkCapacity * RoofMaskWordsPerChunk];

            roofHeightBuffer = new ComputeBuffer(
                chunkCapacity * PackedRoofWordsPerChunk,
                sizeof(uint),
                ComputeBufferType.Structured);
            roofMaskBuffer = new ComputeBuffer(
                chunkCapacity * RoofMaskWordsPerChunk,
                sizeof(uint),
                ComputeBufferType.Structured);
            chunkIndexBuffer = new ComputeBuffer(
                chunkCapacity,
                sizeof(uint),
                ComputeBufferType.Structured);
        }

        /// <summary>
        /// Appends the chunk at the next free slot and fills it from the nav manager. Duplicates
        /// are ignored; chunks past capacity are logged and dropped.
        /// </summary>
        private void OnChunkBecameVisible(Vector2Int chunk)
        {
            uint chunkKey = NavManager.PackHorizontalChunk(chunk.x, chunk.y);
            if (slotByChunk.ContainsKey(chunkKey))
                return;
            if (visibleChunkCount >= chunkCapacity) {
                Debug.LogError($"[{nameof(WeatherManager)}] Visible chunk count exceeded the listener capacity.", this);
                return;
            }

            int slot = visibleChunkCount++;
            slotByChunk.Add(chunkKey, slot);
            chunkIndicesBySlot[slot] = chunkKey;
            RefreshRoofSlot(slot);
        }

        /// <summary>
        /// Swap-remove: the last slot's key, heights and masks move into the freed slot. For
        /// example, with A in 0, B in 1 and C in 2, removing A puts C in slot 0 and the count
        /// becomes 2.
        /// </summary>
        private void OnChunkBecameInvisible(Vector2Int chunk)
        {
            uint chunkKey = NavManager.PackHorizontalChunk(chunk.x, chunk.y);
            if (!slotByChunk.TryGetValue(chunkKey, out int slot))
                return;

            int last = visibleChunkCount - 1;
            slotByChunk.Remove(chunkKey);
            if (slot != last) {
                uint movedChunkKey = chunkIndicesBySlot[last];
                chunkIndicesBySlot[slot] = movedChunkKey;
                slotByChunk[movedChunkKey] = slot;
                System.Array.Copy(
                    roofHeights,
                    last * RoofCellsPerChunk,
                    roofHeights,
                    slot * RoofCellsPerChunk,
                    RoofCellsPerChunk);
                System.Array.Copy(
                    packedRoofHeights,
                    last * PackedRoofWordsPerChunk,
                    packedRoofHeights,
                    slot * PackedRoofWordsPerChunk,
                    PackedRoofWordsPerChunk);
                System.Array.Copy(roofMasks, last * RoofMaskWordsPerChunk, roofMasks, slot * RoofMaskWordsPerChunk, RoofMaskWordsPerChunk);
                // The moved data now sits at a new index, so that slot must be uploaded again.
                dirtySlots[slot] = true;
            }

            // Clears any stale flag so the freed slot is not uploaded.
            dirtySlots[last] = false;
            visibleChunkCount = last;
        }

        /// <summary>
        /// Roof changes for chunks without a slot are ignored; they are copied when the chunk
        /// becomes visible.
        /// </summary>
        private void OnRainRoofHeightsChanged(uint chunkKey)
        {
            if (slotByChunk.TryGetValue(chunkKey, out int slot))
                RefreshRoofSlot(slot);
        }

        /// <summary>
        /// Copies the chunk's 64 heights and two mask words from the nav manager into the slot. It
        /// packs word w from bytes 4w..4w+3, lowest byte first, so heights 1, 2, 3, 4 pack to
        /// 0x04030201.
        /// </summary>
        private void RefreshRoofSlot(int slot)
        {
            if (slot < 0 || slot >= visibleChunkCount)
                return;

            uint chunkKey = chunkIndicesBySlot[slot];
            int offset = slot * RoofCellsPerChunk;
            LORRIVEX.World.navManager.CopyRainRoofData(
                chunkKey,
                roofHeights,
                offset,
                out uint mask0,
                out uint mask1);
            roofMasks[slot * RoofMaskWordsPerChunk] = mask0;
            roofMasks[slot * RoofMaskWordsPerChunk + 1] = mask1;

            int packedOffset = slot * PackedRoofWordsPerChunk;
            for (int word = 0; word < PackedRoofWordsPerChunk; word++) {
                int source = offset + (word * sizeof(uint));
                packedRoofHeights[packedOffset + word] =
                    roofHeights[source]
                    | ((uint)roofHeights[source + 1] << 8)
                    | ((uint)roofHeights[source + 2] << 16)
                    | ((uint)roofHeights[source + 3] << 24);
            }
            dirtySlots[slot] = true;
        }

        /// <summary>
        /// Uploads only the changed ranges of each buffer, slot by slot, then clears their flags.
        /// </summary>
        private void UploadDirtySlots()
        {
            if (roofHeightBuffer == null)
                return;

            for (int slot = 0; slot < visibleChunkCount; slot++) {
                if (!dirtySlots[slot])
                    continue;

                roofHeightBuffer.SetData(
                    packedRoofHeights,
                    slot * PackedRoofWordsPerChunk,
                    slot * PackedRoofWordsPerChunk,
                    PackedRoofWordsPerChunk);
                roofMaskBuffer.SetData(
                    roofMasks,
                    slot * RoofMaskWordsPerChunk,
                    slot * RoofMaskWordsPerChunk,
                    RoofMaskWordsPerChunk);
                chunkIndexBuffer.SetData(
                    chunkIndicesBySlot,
                    slot,
                    slot,
                    1);
                dirtySlots[slot] = false;
            }
        }

        /// <summary>
        /// Skipped unless raining, enabled and at least one chunk is visible. It uploads again so
        /// changes since LateUpdate reach this draw. It then draws three vertices per instance,
        /// with one instance per drop, between the camera-relative bottom and top heights.
        /// </summary>
        public void RenderForCamera(UnsafeCommandBuffer cmd, Camera camera)
        {
            if (cmd == null
                || camera == null
                || !isActiveAndEnabled
                || !isRaining
                || visibleChunkCount == 0
                || rainMaterial == null
                || roofHeightBuffer == null
                || roofMaskBuffer == null
                || chunkIndexBuffer == null) {
                return;
            }

            UploadDirtySlots();
            if (materialProperties == null)
                materialProperties = new MaterialPropertyBlock();
            materialProperties.Clear();
            materialProperties.SetBuffer(Constants.rainRoofHeightsID, roofHeightBuffer);
            materialProperties.SetBuffer(Constants.rainRoofMasksID, roofMaskBuffer);
            materialProperties.SetBuffer(Constants.rainChunkIndicesID, chunkIndexBuffer);
            materialProperties.SetInt(Constants.rainChunkCountID, visibleChunkCount);
            materialProperties.SetInt(Constants.rainDropsPerCellID, dropsPerCell);
            materialProperties.SetFloat(Constants.rainBottomYID, Mathf.Max(0f, camera.transform.position.y - rainBottomDistance));
            materialProperties.SetFloat(Constants.rainTopYID, camera.transform.position.y + rainTopDistance);

            const int vertexCount = 3;
            int primitiveCount = visibleChunkCount * RoofCellsPerChunk * dropsPerCell;
            cmd.DrawProcedural(Matrix4x4.identity, rainMaterial, 0, MeshTopology.Triangles, vertexCount,
                primitiveCount, materialProperties);
        }

        /// <summary>
        /// Also zeroes chunkCapacity, so the next EnsureCapacity always reallocates.
        /// </summary>
        private void ReleaseBuffers()
        {
            roofHeightBuffer?.Release();
            roofMaskBuffer?.Release();
            chunkIndexBuffer?.Release();
            roofHeightBuffer = null;
            roofMaskBuffer = null;
            chunkIndexBuffer = null;
            chunkCapacity = 0;
        }
    }
}
