/*
 * Tracks rigid objects spawned from a registered prefab list so they can be looked up, replaced,
 * deleted, saved and loaded with a world. Spawning and loading both instantiate under this object
 * and record one entry holding the prefab index, the GameObject and its root RigidTransform;
 * Delete and TryReplace remove entries and destroy their objects. Saving writes each entry's
 * prefab index and runtime state into a tagged section registered with a WorldSerializer. Loading
 * parses and validates the whole section before it destroys the current rigids and rebuilds them.
 * Entries whose objects were destroyed elsewhere are pruned before lookups by rigid and before
 * saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Owns registered rigid prefabs and their saved world instances.</summary>
    public class RigidTransformManager : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// Key under which this manager's save and load callbacks are registered with the
        /// serializer.
        /// </summary>
        private const string WorldSerializationSectionId="rigid.transforms";
        /// <summary>
        /// List order defines the prefab indices kept in entries and in saves, so reordering it
        /// changes what a saved index spawns, and changing its length makes loading reject older
        /// saves.
        /// </summary>
        [SerializeField] private List<GameObject> prefabs=new List<GameObject>();
        /// <summary>
        /// Entries in spawn order; an index from TryGetManagedIndex is a position here and shifts
        /// when an earlier entry is removed.
        /// </summary>
        private readonly List<ManagedRigid> managedRigids=new List<ManagedRigid>();
        /// <summary>
        /// Instance and rigid are both kept so that an entry counts as dead when either one has
        /// been destroyed.
        /// </summary>
        private sealed class ManagedRigid { public int prefabIndex; public GameObject instance; public RigidTransform rigid; }
        /// <summary>
        /// One parsed save record, so the whole section is validated before any live object is
        /// touched.
        /// </summary>
        private struct RigidSnapshot { public int prefabIndex; public Vector3 position; public Quaternion rotation; public Vector3 velocity; public bool frozen, carried; }
        public int Count=>managedRigids.Count;
        public int PrefabCount=>prefabs==null?0:prefabs.Count;
        /// <summary>
        /// Linear search by reference; if a prefab is registered twice, the first slot wins.
        /// </summary>
        public bool TryGetPrefabIndex(GameObject prefab,out int index){index=-1; if(prefab==null||prefabs==null)return false; for(int i=0;i<prefabs.Count;i++){if(prefabs[i]!=prefab)continue;index=i;return true;} return false;}
        /// <summary>
        /// An in-range slot holding a null prefab counts as missing.
        /// </summary>
        public bool TryGetPrefab(int index,out GameObject prefab){prefab=null;if(prefabs==null||index<0||index>=prefabs.Count)return false;prefab=prefabs[index];return prefab!=null;}
        /// <summary>
        /// Prunes dead entries before searching, so calling this can shift indices returned
        /// earlier.
        /// </summary>
        public bool TryGetManagedIndex(RigidTransform rigid,out int index)
        {
            index = -1;
            if (rigid == null) return false;
            RemoveDestroyedEntries();
            for (int i = 0; i < managedRigids.Count; i++) if (managedRigids[i].rigid == rigid) { index = i; return true; }
            return false;
        }
        public bool TryGetManagedRigid(int index,out RigidTransform rigid){return TryGetManagedRigid(index,out rigid,out _);}
        /// <summary>
        /// Does not prune: an entry whose rigid was destroyed returns false here but still occupies
        /// its index.
        /// </summary>
        public bool TryGetManagedRigid(int index,out RigidTransform rigid,out int prefabIndex){rigid=null;prefabIndex=-1;if(index<0||index>=managedRigids.Count)return false;rigid=managedRigids[index].rigid;prefabIndex=managedRigids[index].prefabIndex;return rigid!=null;}

        /// <summary>
        /// Only registered prefabs are accepted, because the prefab index is what recreates the
        /// object on load.
        /// </summary>
        public RigidTransform Spawn(GameObject prefab, Vector3 position, Quaternion rotation) {
            if(!TryGetPrefabIndex(prefab,out int prefabIndex)){Debug.LogWarning("[RigidTransformManager] Spawn rejected because the prefab is not registered.");return null;}
            var instance=Instantiate(prefab,position,rotation,transform);var rigid=instance.GetComponent<RigidTransform>();
            // The instance is destroyed rather than left unmanaged, so a failed spawn leaves
            // nothing behind.
            if(rigid==null){Destroy(instance);Debug.LogWarning($"[RigidTransformManager] Registered prefab '{prefab.name}' has no root RigidTransform.");return null;}
            managedRigids.Add(new ManagedRigid{prefabIndex=prefabIndex,instance=instance,rigid=rigid});return rigid;
        }

        /// <summary>
        /// Works only on a rigid this manager owns. The replacement takes over the source's pose,
        /// velocity, frozen and carried state. If bindReplacement returns false, the replacement is
        /// deleted and the source is left untouched; only on true is the source deleted.
        /// </summary>
        public bool TryReplace(RigidTransform source,GameObject prefab,Func<RigidTransform,bool> bindReplacement,out RigidTransform replacement) {
            replacement=null;if(source==null||prefab==null||bindReplacement==null||!TryGetManagedIndex(source,out _))return false;
            replacement=Spawn(prefab,source.position,source.rotation);if(replacement==null)return false;
            // Instantiate in Spawn sets only the pose, so the runtime state is copied explicitly.
            replacement.RestoreRuntimeState(source.position,source.rotation,source.LinearVelocity,source.IsFrozen,source.IsCarried);
            if(!bindReplacement(replacement)){Delete(replacement);replacement=null;return false;}
            Delete(source);return true;
        }
        /// <summary>
        /// Removes the first match found from the end and destroys its object; a rigid not managed
        /// here is neither removed nor destroyed.
        /// </summary>
        public void Delete(RigidTransform rigid){if(rigid==null)return;for(int i=managedRigids.Count-1;i>=0;i--){if(managedRigids[i].rigid!=rigid)continue;var instance=managedRigids[i].instance;managedRigids.RemoveAt(i);if(instance!=null)Destroy(instance);return;}}
        /// <summary>
        /// Unity's overloaded null comparison also catches objects that were destroyed but are
        /// still referenced.
        /// </summary>
        private void RemoveDestroyedEntries() { for (int i = managedRigids.Count - 1; i >= 0; i--) if (managedRigids[i].instance == null || managedRigids[i].rigid == null) managedRigids.RemoveAt(i); }

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null) return;
            serializer.Register(WorldSerializationSectionId, this, 140, SaveWorldSerialization, LoadWorldSerialization);
        }

        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanWrite) throw new ArgumentException("A writable stream is required.", nameof(stream));
            RemoveDestroyedEntries();
            // leaveOpen is true so disposing the writer leaves the serializer's stream open; the
            // three-letter tag is checked again on load.
            using var writer=new BinaryWriter(stream,System.Text.Encoding.UTF8,true);Tools.WriteSerializationMagic(writer,'R','I','G');
            // The prefab count lets loading reject a save made against a prefab list of a
            // different length.
            writer.Write(PrefabCount);writer.Write(managedRigids.Count);
            // Record layout: prefab index, position, rotation, velocity, frozen, carried. It must
            // match the read order in ReadWorldSnapshot exactly.
            for(int i=0;i<managedRigids.Count;i++){var entry=managedRigids[i];if(entry.rigid==null||!TryGetPrefab(entry.prefabIndex,out _))throw new InvalidDataException("A managed rigid has an invalid prefab entry.");writer.Write(entry.prefabIndex);Tools.WriteVector3(writer,entry.rigid.position);Tools.WriteQuaternion(writer,entry.rigid.rotation);Tools.WriteVector3(writer,entry.rigid.LinearVelocity);writer.Write(entry.rigid.IsFrozen);writer.Write(entry.rigid.IsCarried);}
            yield break;
        }

        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            // Parsing comes first, so a corrupt section throws while the existing rigids are still
            // intact.
            RigidSnapshot[] snapshots=ReadWorldSnapshot(stream);
            // Unity defers Destroy to the end of the frame, and waiting one frame lets the old
            // instances disappear before the new ones are created.
            ClearManagedRigids();yield return null;
            for(int i=0;i<snapshots.Length;i++)
            {
                // If this loop throws partway, the rigids created so far stay managed, while the
                // rest of the save is not applied.
                var snap=snapshots[i];if(!TryGetPrefab(snap.prefabIndex,out var prefab))throw new InvalidDataException($"Rigid prefab index {snap.prefabIndex} is not registered.");
                var instance=Instantiate(prefab,snap.position,snap.rotation,transform);var rigid=instance.GetComponent<RigidTransform>();
                if(rigid==null){Destroy(instance);throw new InvalidDataException($"Registered rigid prefab '{prefab.name}' has no root RigidTransform.");}
                managedRigids.Add(new ManagedRigid{prefabIndex=snap.prefabIndex,instance=instance,rigid=rigid});rigid.RestoreRuntimeState(snap.position,snap.rotation,snap.velocity,snap.frozen,snap.carried);
            }
            yield return null;
        }

        private RigidSnapshot[] ReadWorldSnapshot(System.IO.Stream stream)
        {
            if (stream == null || !stream.CanRead) throw new ArgumentException("A readable stream is required.", nameof(stream));
            using var reader=new BinaryReader(stream,System.Text.Encoding.UTF8,true);Tools.ReadSerializationMagic(reader,stream,'R','I','G',"rigid-transform section");
            // For example, a save made with 5 prefabs is rejected when 6 are now registered, even
            // if every saved index is below 5.
            int prefabCount=reader.ReadInt32();int count=reader.ReadInt32();if(prefabCount<0||count<0||prefabCount!=PrefabCount)throw new InvalidDataException("Rigid prefab list does not match the saved world.");
            // Bounds the count by the bytes left, at 46 bytes per record: with 460 bytes
            // remaining, any count above 10 is rejected before the array is allocated.
            if(count>(stream.Length-stream.Position)/46)throw new InvalidDataException("Invalid rigid-transform count.");
            var snapshots=new RigidSnapshot[count];
            for(int i=0;i<count;i++){int prefabIndex=reader.ReadInt32();if(!TryGetPrefab(prefabIndex,out _))throw new InvalidDataException($"Rigid prefab index {prefabIndex} is not registered.");snapshots[i]=new RigidSnapshot{prefabIndex=prefabIndex,position=Tools.ReadVector3(reader),rotation=Tools.ReadQuaternion(reader),velocity=Tools.ReadVector3(reader),frozen=reader.ReadBoolean(),carried=reader.ReadBoolean()};}
            // The section must be consumed exactly, so any extra bytes after the last record fail
            // the load.
            if(stream.Position!=stream.Length)throw new InvalidDataException("Rigid-transform section contains trailing data.");return snapshots;
        }
        /// <summary>
        /// The list is cleared at once, while the objects themselves are destroyed at the end of
        /// the frame.
        /// </summary>
        private void ClearManagedRigids(){for(int i=managedRigids.Count-1;i>=0;i--)if(managedRigids[i].instance!=null)Destroy(managedRigids[i].instance);managedRigids.Clear();}
        private void OnDestroy(){ClearManagedRigids();}
    }
}
