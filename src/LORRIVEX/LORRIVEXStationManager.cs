/*
 * Keeps the script-side record of which instance handles sit in which stations and, when that
 * record or the instances change, uploads slot poses to a compute shader that places the instances
 * on the GPU. TryRegisterAssignment and UnregisterAssignment maintain the handle map, the list of
 * stations holding assignments and per-faction counts for sleep stations, and set a dirty flag.
 * That flag is also set by a station Tick that reports a change, a deleted handle or an instance
 * layout change. Update clears the flag, resolves each assigned handle to its physical index,
 * gathers slot positions and rotations and dispatches the PlaceInstances kernel against the shared
 * instance matrix buffer.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Authoritative script-side registry for LORRIVEX instances that are currently assigned to stations.
    /// Station-specific world placement is GPU work; CPU logic keeps only handle-keyed assignment registries.
    /// </summary>
    public class LORRIVEXStationManager : MonoBehaviour, IWorldSerializationParticipant
    {
        private const string WorldSerializationSectionId = "lorrivex.stations";

        [SerializeField]
        private ComputeShader stationPlacementShader;

        private readonly List<LORRIVEXStation> activeStations = new();
        /// <summary>
        /// The faction is stored at registration so that unregistering decrements the same
        /// faction's sleep count without the caller passing a faction.
        /// </summary>
        private readonly struct AssignmentInfo
        {
            public readonly LORRIVEXStation station;
            public readonly Faction faction;
            public AssignmentInfo(LORRIVEXStation station, Faction faction) { this.station = station; this.faction = faction; }
        }
        private readonly List<StationEntry> _entryList = new();

        /// <summary>
        /// Each handle maps to exactly one station, so a handle can never be registered with two
        /// stations at once.
        /// </summary>
        private readonly Dictionary<Handle, AssignmentInfo> assignmentsByHandle = new();
        /// <summary>
        /// Indexed by the faction cast to int, so a faction value of 8 or more throws an index
        /// exception.
        /// </summary>
        private readonly int[] sleepingCountsByFaction = new int[8];

        private struct StationEntry
        {
            public uint instanceIndex;
            public Vector3 position;
            public Quaternion rotation;
        }

        /// <summary>
        /// A 4-byte uint, a 12-byte Vector3 and a 16-byte Quaternion give 32 bytes, which must
        /// match StationEntry's layout and the shader's entry struct.
        /// </summary>
        private const int EntryStride = 32;
        private int _placeKernel = -1;
        private ComputeBuffer _entriesBuffer;
        private bool _needsReupload;

        public bool TryRegisterAssignment(LORRIVEXStation station, Handle handle, Faction faction)
        {
            if (station == null || handle.isNull)
                return false;

            // Re-registering a handle with the same station returns true and changes nothing,
            // while a different station is refused.
            if (assignmentsByHandle.TryGetValue(handle, out var existing))
                return existing.station == station;

            assignmentsByHandle.Add(handle, new AssignmentInfo(station, faction));

            // The station is listed only when its AssignedCount reads zero at this point, so this
            // relies on the station not yet counting the new handle.
            if (station.AssignedCount == 0)
                activeStations.Add(station);

            if (station.IsSleepStation)
                sleepingCountsByFaction[(int)faction]++;

            _needsReupload = true;
            return true;
        }

        public void UnregisterAssignment(LORRIVEXStation station, Handle handle)
        {
            // An unknown handle, or a handle held by a different station, is ignored so the counts
            // are never decremented twice.
            if (station == null || !assignmentsByHandle.TryGetValue(handle, out var info) || info.station != station)
                return;

            assignmentsByHandle.Remove(handle);

            if (station.IsSleepStation)
            {
                sleepingCountsByFaction[(int)info.faction]--;
            }

            // Removal from the active list relies on the station's AssignedCount already excluding
            // the handle being removed.
            if (station.AssignedCount == 0)
                activeStations.Remove(station);

            _needsReupload = true;
        }

        public void OnInstanceHandlesChanged()
        {
            _needsReupload = true;
        }

        public bool IsHandleAssignedToStation(Handle handle)
            => !handle.isNull && assignmentsByHandle.ContainsKey(handle);

        public bool TryGetAssignedStation(Handle handle, out LORRIVEXStation station)
        {
            if (assignmentsByHandle.TryGetValue(handle, out var info))
            {
                station = info.station;
                return true;
            }

            station = null;
            return false;
        }

        public bool IsHandleAssignedToSleepingStation(Handle handle)
            => !handle.isNull && assignmentsByHandle.TryGetValue(handle, out var info) && info.station.IsSleepStation;

        public int GetSleepingInstanceCount(Faction faction) => sleepingCountsByFaction[(int)faction];

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            serializer.Register(WorldSerializationSectionId, this, WorldSerializationOrder.LORRIVEXInstances + 20,
                SaveWorldSerialization, LoadWorldSerialization);
        }

        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            var stations = new List<LORRIVEXStation>();
            World.box3DManager?.GetStations(stations);
            var assignments = new List<LORRIVEXStation.SlotAssignment>();
            // leaveOpen keeps the stream usable by the serializer after the writer is disposed.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.WriteSerializationMagic(writer, 'S', 'T', 'A');
                // The layout is the magic, the station count, and then for each station its
                // position, its assignment count and each assignment's ushort stable index and int
                // slot index.
                writer.Write(stations.Count);
                foreach (LORRIVEXStation station in stations)
                {
                    station.GetSlotAssignments(assignments);
                    Tools.WriteVector3(writer, station.Position);
                    writer.Write(assignments.Count);
                    foreach (LORRIVEXStation.SlotAssignment assignment in assignments)
                    {
                        writer.Write(assignment.handle.stableIndex);
                        writer.Write(assignment.slotIndex);
                    }
                }
            }

            // All work is done synchronously, so the coroutine finishes on its first step.
            yield break;
        }

        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            var stations = new List<LORRIVEXStation>();
            World.box3DManager?.GetStations(stations);
            var restored = new List<(LORRIVEXStation station, Handle handle, int slotIndex)>();
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.ReadSerializationMagic(reader, stream, 'S', 'T', 'A', "station section");
                int stationCount = reader.ReadInt32();
                for (int i = 0; i < stationCount; i++)
                {
                    Vector3 position = Tools.ReadVector3(reader);
                    // A squared distance below 1e-6 means positions within 0.001 units match, and
                    // the first such station is used.
                    LORRIVEXStation station = stations.Find(s => (s.Position - position).sqrMagnitude < 1e-6f);
                    int count = reader.ReadInt32();
                    // A negative count, or one above the station's SlotCount, is rejected along
                    // with an unmatched position.
                    if (station == null || count < 0 || count > station.SlotCount)
                        throw new InvalidDataException("The station section names a station that is not in the world.");

                    for (int j = 0; j < count; j++)
                        restored.Add((station, new Handle { stableIndex = reader.ReadUInt16() }, reader.ReadInt32()));
                }

                // Any bytes left after the last station mean the section is malformed.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("The station section contains trailing data.");
            }

            // Clearing waits until the whole section has parsed, so a malformed stream throws
            // before any station loses its assignments. A failing RestoreAssignment below still
            // throws after clearing.
            foreach (LORRIVEXStation station in stations)
                station.ClearAssignmentsForRestore();

            foreach (var (station, handle, slotIndex) in restored)
            {
                if (!station.RestoreAssignment(handle, slotIndex))
                    throw new InvalidDataException("The station section holds an assignment that cannot be restored.");
            }

            yield break;
        }

        // ── Monobehaviour ─────────────────────────────────────────────────────────

        private void Awake()
        {
            // Without a shader, _placeKernel stays -1 and Update never dispatches.
            if (stationPlacementShader != null)
                _placeKernel = stationPlacementShader.FindKernel("PlaceInstances");
        }

        private void OnEnable()
        {
            // Events are subscribed only if World.lorrivex exists when this component is enabled.
            if (World.lorrivex == null) return;
            World.lorrivex.onHandleDeleted           += OnHandleDeleted;
            World.lorrivex.onLORRIVEXInstanceLayoutChanged += OnInstanceHandlesChanged;
        }

        private void OnDisable()
        {
            if (World.lorrivex == null) return;
            World.lorrivex.onHandleDeleted           -= OnHandleDeleted;
            World.lorrivex.onLORRIVEXInstanceLayoutChanged -= OnInstanceHandlesChanged;
        }

        private void OnHandleDeleted(Handle handle, DeletionReason reason) => _needsReupload = true;

        private void Update()
        {
            // Allow stations to evaluate their internal state.
            for (int i = 0; i < activeStations.Count; i++)
            {
                if (activeStations[i] != null && activeStations[i].Tick())
                    _needsReupload = true;
            }

            if (!_needsReupload) return;

            // Returning here leaves the flag set, so the upload is retried on each frame until
            // these prerequisites exist.
            if (stationPlacementShader == null || _placeKernel < 0 || World.lorrivex == null ||
                World.lorrivex.GetInstanceMatricesBuffer() == null)
                return;

            // The flag is cleared before gathering, so an empty entry list below ends the upload
            // without re-marking.
            _needsReupload = false;

            // Write all active stations
            _entryList.Clear();
            foreach (var s in activeStations)
            {
                if (s == null) continue;
                
                for (int i = 0; i < s.SlotCount; i++)
                {
                    Handle h = s.GetAssignedHandle(i);
                    if (h.isNull) continue;
                    ushort physIdx = World.lorrivex.ResolveHandle(h);
                    // ResolveHandle returning ushort.MaxValue is treated as an unresolved handle
                    // and is skipped.
                    if (physIdx == ushort.MaxValue) continue;
                    
                    var (pos, rot) = s.GetWorldSlot(h);
                    _entryList.Add(new StationEntry { instanceIndex = physIdx, position = pos, rotation = rot });
                }
            }

            if (_entryList.Count == 0) return;

            int newCount   = _entryList.Count;

            // Re-allocate the entry buffer when the station population outgrows it.
            if (_entriesBuffer == null || _entriesBuffer.count < newCount)
            {
                _entriesBuffer?.Release();
                _entriesBuffer = new ComputeBuffer(Mathf.NextPowerOfTwo(newCount), EntryStride);
            }

            _entriesBuffer.SetData(_entryList);

            stationPlacementShader.SetBuffer(_placeKernel, Constants.lorrivexInstanceMatricesID, World.lorrivex.GetInstanceMatricesBuffer());
            stationPlacementShader.SetBuffer(_placeKernel, Constants.stationEntriesID, _entriesBuffer);
            stationPlacementShader.SetInt(Constants.entryCountID, newCount);
            // This uses 64 threads per group, so 100 entries give (100 + 63) / 64 = 2 groups. The
            // extra threads in the last group are the reason entryCount is supplied.
            stationPlacementShader.Dispatch(_placeKernel, (newCount + 63) / 64, 1, 1);
        }

        /// <summary>
        /// The entry buffer is owned by this component and released when it is destroyed.
        /// </summary>
        private void OnDestroy() => _entriesBuffer?.Release();
    }
}
