/*
 * Lets the player rip grass from the heightfield cell under the aim point and pick it up as a
 * spawned physics object, using asynchronous reads of an effects-texture pixel whose cull value
 * marks ripped cells. UpdateGrassAvailability polls the aimed cell and caches whether it holds
 * grass. TryBeginGrassRip accepts only when that cache matches the aimed cell, then issues a
 * confirming read. UpdateGrassRip counts the hold time and issues a completing read, and
 * CompleteGrassRip marks the cell, spawns the prefab and hands it to the hand. Version counters,
 * bumped on every reset, let callbacks detect that they are stale and drop their results.
 */
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    [DisallowMultipleComponent]
    public sealed class GrassHarvestController : MonoBehaviour
    {
        [SerializeField] private float grassRipHoldDuration = .3f;
        [SerializeField] private float maxShakeRadius = 8f;
        [SerializeField] private float grassShakeFrequency = 18f;
        [Header("Grass Rip")]
        [SerializeField] private GameObject meadowGrassPrefab;
        [SerializeField] private AudioGroup grassRipAudioGroup;

        /// <summary>
        /// Fetched once in Awake; every hand, camera and crosshair query goes through it, and a
        /// null value makes aiming fail.
        /// </summary>
        private HandService _handService;
        private bool _isGrassRipCharging;
        private bool _grassRipEffectReadbackPending;
        private bool _grassRipCompletionReadback;
        /// <summary>
        /// Incremented for each rip read and on cancel; a callback acts only while its captured
        /// number still equals this.
        /// </summary>
        private int _grassRipReadbackVersion;
        private float _grassRipHoldElapsed;
        private int _grassRipCellX;
        private int _grassRipCellZ;
        private bool _hasGrassAvailable;
        private bool _grassAvailabilityReadbackPending;
        private bool _grassAvailabilityCellValid;
        private int _grassAvailabilityCellX;
        private int _grassAvailabilityCellZ;
        /// <summary>
        /// Same versioning for availability reads, kept apart so availability resets never discard
        /// a rip callback.
        /// </summary>
        private int _grassAvailabilityReadbackVersion;

        private void Awake()
        {
            _handService = GetComponent<HandService>();
        }

        private void OnEnable()
        {
            // Subscribes only if the heightfield exists when the component is enabled; a
            // heightfield created later is not hooked up.
            if (World.heightfield != null)
            {
                World.heightfield.OnEffectsTexturePixelChange += OnEffectsTexturePixelChange;
            }
        }

        private void OnDisable()
        {
            if (World.heightfield != null)
            {
                World.heightfield.OnEffectsTexturePixelChange -= OnEffectsTexturePixelChange;
            }

            // Resets both state machines and bumps both versions, so reads still in flight when
            // disabled are ignored.
            ClearForWorldLoad();
        }

        /// <summary>
        /// True from the first accepted TryBeginGrassRip until the rip completes or is cancelled,
        /// including the wait for either read.
        /// </summary>
        public bool IsRipActive => _isGrassRipCharging || _grassRipEffectReadbackPending;
        public bool HasGrassAvailable => _hasGrassAvailable;

        public bool TryBeginGrassRip()
        {
            if (HasHandCarry() || meadowGrassPrefab == null || World.heightfield == null)
            {
                return false;
            }

            if (!TryGetAimedHeightfieldCell(out _, out int cellX, out int cellZ))
            {
                return false;
            }

            // Requires a finished availability read for this exact cell that found grass; a
            // pending or stale answer refuses the rip.
            if (!_grassAvailabilityCellValid ||
                _grassAvailabilityReadbackPending ||
                !_hasGrassAvailable ||
                cellX != _grassAvailabilityCellX ||
                cellZ != _grassAvailabilityCellZ)
            {
                return false;
            }

            // Clears the cache so a later attempt must read the cell again, since this rip may
            // change it.
            ClearGrassAvailability();

            _grassRipEffectReadbackPending = true;
            _grassRipCompletionReadback = false;
            // The incremented value is captured by the callback, so a cancel or a newer read
            // before the reply makes the reply a no-op.
            int readbackVersion = ++_grassRipReadbackVersion;
            _grassRipHoldElapsed = 0f;
            _grassRipCellX = cellX;
            _grassRipCellZ = cellZ;
            World.crosshair?.SetCrosshair(CrosshairStyle.GRASS_HOLD, 0f, Vector2Int.zero);
            World.heightfield.GetEffectsTexturePixel(cellX, cellZ,
                (success, cullValue, maskValue) =>
                    OnGrassRipEffectsReadback(readbackVersion, false, success, cullValue, maskValue));
            return true;
        }

        public void UpdateGrassRip()
        {
            if (!IsRipActive)
            {
                return;
            }

            // Aiming at a different cell or picking something up cancels the rip, even while a
            // read is pending.
            if (HasHandCarry() ||
                !TryGetAimedHeightfieldCell(out _, out int cellX, out int cellZ) ||
                cellX != _grassRipCellX || cellZ != _grassRipCellZ)
            {
                CancelGrassRip();
                return;
            }

            // Hold time does not advance until the confirming read sets charging, and no second
            // completing read starts while one is pending.
            if (_grassRipEffectReadbackPending)
            {
                return;
            }

            _grassRipHoldElapsed += Time.deltaTime;
            UpdateGrassHoldCrosshair();
            // A negative duration counts as zero, so the completing read starts on the first
            // charged frame.
            if (_grassRipHoldElapsed >= Mathf.Max(0f, grassRipHoldDuration))
            {
                _grassRipEffectReadbackPending = true;
                _grassRipCompletionReadback = true;
                int readbackVersion = ++_grassRipReadbackVersion;
                World.heightfield.GetEffectsTexturePixel(_grassRipCellX, _grassRipCellZ,
                    (success, cullValue, maskValue) =>
                        OnGrassRipEffectsReadback(readbackVersion, true, success, cullValue, maskValue));
            }
        }

        public void UpdateGrassAvailability()
        {
            if (IsRipActive || HasHandCarry() || meadowGrassPrefab == null || World.heightfield == null)
            {
                ClearGrassAvailability();
                return;
            }
            
            if (!TryGetAimedHeightfieldCell(out _, out int cellX, out int cellZ))
            {
                ClearGrassAvailability();
                return;
            }

            // Computed before the pending branch clears the cell, so moving away mid-read still
            // counts as a change.
            bool aimedCellChanged = !_grassAvailabilityCellValid ||
                                    cellX != _grassAvailabilityCellX ||
                                    cellZ != _grassAvailabilityCellZ;
            if (_grassAvailabilityReadbackPending)
            {
                // Same cell still being read: wait for that reply rather than issuing a duplicate.
                if (_grassAvailabilityCellX == cellX && _grassAvailabilityCellZ == cellZ)
                {
                    return;
                }

                // A read for a cell no longer aimed at is orphaned by bumping the version, so its
                // reply is discarded.
                _grassAvailabilityReadbackVersion++;
                _grassAvailabilityReadbackPending = false;
                _grassAvailabilityCellValid = false;
            }

            if (_grassAvailabilityCellValid &&
                _grassAvailabilityCellX == cellX &&
                _grassAvailabilityCellZ == cellZ)
            {
                return;
            }

            // Drop a stale "grass here" state for the old cell right away and refresh the
            // crosshair only if it was showing.
            if (aimedCellChanged)
            {
                bool previousHasGrassAvailability = _hasGrassAvailable;
                _hasGrassAvailable = false;
                if (previousHasGrassAvailability)
                {
                    RefreshCrosshair();
                }
            }

            _grassAvailabilityCellX = cellX;
            _grassAvailabilityCellZ = cellZ;
            _grassAvailabilityCellValid = true;
            _grassAvailabilityReadbackPending = true;
            int readbackVersion = ++_grassAvailabilityReadbackVersion;
            World.heightfield.GetEffectsTexturePixel(cellX, cellZ,
                (success, cullValue, _) =>
                    OnGrassAvailabilityReadback(readbackVersion, cellX, cellZ, success, cullValue));
        }

        /// <summary>
        /// A change to the cached cell's pixel makes the cached answer unreliable; clearing it
        /// makes the next UpdateGrassAvailability read it again.
        /// </summary>
        public void OnEffectsTexturePixelChange(int2 cell)
        {
            if (!_grassAvailabilityCellValid ||
                cell.x != _grassAvailabilityCellX ||
                cell.y != _grassAvailabilityCellZ)
            {
                return;
            }

            ClearGrassAvailability();
        }

        public void ClearForWorldLoad()
        {
            CancelGrassRip();
            ClearGrassAvailability();
        }

        private void OnGrassAvailabilityReadback(int readbackVersion, int cellX, int cellZ,
            bool success, float cullValue)
        {
            // Drops replies that a newer read, a reset, a cell change or disabling has made
            // obsolete.
            if (readbackVersion != _grassAvailabilityReadbackVersion ||
                !_grassAvailabilityReadbackPending ||
                !_grassAvailabilityCellValid ||
                cellX != _grassAvailabilityCellX ||
                cellZ != _grassAvailabilityCellZ ||
                !isActiveAndEnabled)
            {
                return;
            }

            _grassAvailabilityReadbackPending = false;
            if (!success ||
                HasHandCarry() ||
                !TryGetAimedHeightfieldCell(out _, out int currentCellX, out int currentCellZ) ||
                currentCellX != cellX ||
                currentCellZ != cellZ)
            {
                _hasGrassAvailable = false;
                RefreshCrosshair();
                return;
            }

            // A cull value of zero or below counts as grass present; CompleteGrassRip writes 1, so
            // a ripped cell reads as unavailable.
            _hasGrassAvailable = cullValue <= 0f;
            RefreshCrosshair();
        }

        private void ClearGrassAvailability()
        {
            // Any cached or pending state counts, so the crosshair is refreshed only when
            // something visible could change.
            bool previousHasGrassAvailability = _hasGrassAvailable ||
                                                _grassAvailabilityReadbackPending ||
                                                _grassAvailabilityCellValid;
            _grassAvailabilityReadbackVersion++;
            _hasGrassAvailable = false;
            _grassAvailabilityReadbackPending = false;
            _grassAvailabilityCellValid = false;
            if (previousHasGrassAvailability)
            {
                RefreshCrosshair();
            }
        }

        private void OnGrassRipEffectsReadback(int readbackVersion, bool completing,
            bool success, float cullValue, float maskValue)
        {
            if (readbackVersion != _grassRipReadbackVersion ||
                !_grassRipEffectReadbackPending ||
                completing != _grassRipCompletionReadback ||
                !isActiveAndEnabled)
            {
                return;
            }

            // The cell is checked again on reply: failed reads, aim drift, a carried object or an
            // already-ripped cell (cull above zero) cancel the rip.
            if (!success ||
                HasHandCarry() ||
                !TryGetAimedHeightfieldCell(out var hit, out int currentCellX, out int currentCellZ) ||
                currentCellX != _grassRipCellX || currentCellZ != _grassRipCellZ ||
                cullValue > 0f)
            {
                CancelGrassRip();
                return;
            }

            _grassRipEffectReadbackPending = false;
            _grassRipCompletionReadback = false;
            // The confirming read starts charging and restarts the hold timer from zero.
            if (!completing)
            {
                _isGrassRipCharging = true;
                _grassRipHoldElapsed = 0f;
                return;
            }

            CompleteGrassRip(hit, cullValue, maskValue);
        }

        private void CompleteGrassRip(World.HitInfo hit, float cullValue, float maskValue)
        {
            if (!_isGrassRipCharging ||
                HasHandCarry() ||
                World.heightfield == null)
            {
                CancelGrassRip();
                return;
            }

            Heightfield heightfield = World.heightfield;
            // Marks the cell as ripped before spawning, keeping the mask value that was read.
            heightfield.SetEffectsTexturePixel(_grassRipCellX, _grassRipCellZ, 1f, maskValue);
            // Centre of the cell at the heightfield height; for example cell (12, -3) spawns at x
            // 12.5, z -2.5.
            Vector3 spawnPosition = new Vector3(
                _grassRipCellX + .5f,
                heightfield.GetWorldHeightAtQuadCenter(_grassRipCellX, _grassRipCellZ),
                _grassRipCellZ + .5f);
            RigidTransform spawned = World.rigidTransformManager?.Spawn(
                meadowGrassPrefab,
                spawnPosition,
                Quaternion.identity);
            if (spawned == null)
            {
                // Spawning failed, so the cull value read earlier is written back and the cell
                // again offers grass.
                heightfield.SetEffectsTexturePixel(_grassRipCellX, _grassRipCellZ, cullValue, maskValue);
                CancelGrassRip();
                return;
            }

            _isGrassRipCharging = false;
            _grassRipHoldElapsed = 0f;
            World.soundManager?.PlayAudioGroup(hit.point, grassRipAudioGroup);
            _handService?.GrabRigidImmediately(spawned);
        }

        private bool TryGetAimedHeightfieldCell(out World.HitInfo hit, out int cellX, out int cellZ)
        {
            hit = default;
            cellX = 0;
            cellZ = 0;
            if (_handService == null ||
                _handService.Camera == null ||
                World.heightfield == null ||
                !_handService.TryGetLastWorldHit(_handService.ReachDistance, out hit))
            {
                return false;
            }

            // Only bare terrain counts; a hit on a block, rigid body, box, collision type or
            // interactive object is never a grass cell.
            if (hit.blockId.HasValue ||
                hit.rigidId.HasValue ||
                hit.boxId.HasValue ||
                hit.cpuCollisionType.HasValue ||
                hit.interactivityData != null)
            {
                return false;
            }

            // Floor, not truncation, keeps negative positions in the right cell: x -0.2 maps to
            // cell -1.
            cellX = Mathf.FloorToInt(hit.point.x);
            cellZ = Mathf.FloorToInt(hit.point.z);
            return true;
        }

        private void UpdateGrassHoldCrosshair()
        {
            if (!_isGrassRipCharging || World.crosshair == null)
            {
                return;
            }

            // Unscaled time keeps the shake moving while the game's time scale is zero, though the
            // hold timer uses scaled delta time and stops.
            float phase = Time.unscaledTime * Mathf.Max(0f, grassShakeFrequency);
            // Two sines with different rates and a phase offset give a wandering offset; each part
            // stays within -1 to 1.
            Vector2 offset = new Vector2(
                Mathf.Sin(phase * 1.37f),
                Mathf.Sin(phase * 1.91f + 1.2f));
            // The combined vector can reach length about 1.41, so it is clamped to unit length
            // before scaling by the radius.
            if (offset.sqrMagnitude > 1f)
            {
                offset.Normalize();
            }

            World.crosshair.SetCrosshair(CrosshairStyle.GRASS_HOLD, 0f, Vector2Int.RoundToInt(offset * Mathf.Max(0f, maxShakeRadius)));
        }

        public void CancelGrassRip()
        {
            bool wasActive = IsRipActive;
            // Bumping the version makes any in-flight rip reply fail its version check.
            _grassRipReadbackVersion++;
            _grassRipEffectReadbackPending = false;
            _grassRipCompletionReadback = false;
            _isGrassRipCharging = false;
            _grassRipHoldElapsed = 0f;
            if (wasActive)
            {
                RefreshCrosshair();
            }
        }

        private bool HasHandCarry()
        {
            return _handService != null && _handService.IsHandCarrying;
        }

        private void RefreshCrosshair()
        {
            _handService?.RefreshCrosshair();
        }
    }

    [System.Serializable]
    public struct Handle : System.IEquatable<Handle>
    {
        /// <summary>
        /// The largest ushort, 65535, marks an empty handle, so that index cannot refer to a real
        /// entry.
        /// </summary>
        public static readonly Handle Null = new Handle { stableIndex = ushort.MaxValue };

        public ushort stableIndex;
        public bool isNull => stableIndex == Null.stableIndex;

        /// <summary>
        /// Equality, hashing and both operators compare only the index, so the null handle equals
        /// any handle holding 65535.
        /// </summary>
        public bool Equals(Handle other) => stableIndex == other.stableIndex;

        public override bool Equals(object obj) => obj is Handle other && Equals(other);

        public override int GetHashCode() => stableIndex;

        public static bool operator ==(Handle a, Handle b) => a.stableIndex == b.stableIndex;
        public static bool operator !=(Handle a, Handle b) => a.stableIndex != b.stableIndex;

        public override string ToString() => $"Handle({stableIndex})";
    }
}
