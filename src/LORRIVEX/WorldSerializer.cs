/*
 * Saves and loads the world to a slot file made of named sections. Before each save or load, every
 * MonoBehaviour implementing IWorldSerializationParticipant registers its sections, each with an
 * id, an owner, an order, and save and load coroutines. Sections whose owner is gone are dropped,
 * and the rest run in ascending order, with ties broken by ordinal id. A save runs each section
 * into its own memory buffer and writes the file only if all of them succeeded. A load reads and
 * checks the whole file, snapshots the running game through the same save coroutines, loads, and
 * on a failed section reloads the snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LORRIVEX
{
    [DisallowMultipleComponent]
    public class WorldSerializer : MonoBehaviour
    {
        /// <summary>
        /// Written after the magic and compared exactly on read; any other value is refused.
        /// </summary>
        private const int FileVersion = 1;

        private sealed class Section
        {
            public string id;
            public UnityEngine.Object owner;
            public int order;
            /// <summary>
            /// Called once per run with a fresh stream; the returned IEnumerator is stepped by
            /// RunSection.
            /// </summary>
            public WorldSerializationSaveDelegate save;
            public WorldSerializationLoadDelegate load;
        }

        private readonly List<Section> _sections = new List<Section>();
        private bool _isSavingInProgress;
        /// <summary>
        /// Shared result flag, reset by RunSection, SaveSections and LoadSections, and read by
        /// their callers right after each yield returns.
        /// </summary>
        private bool _sectionFailed;
        private readonly List<Section> _loadedSections = new List<Section>();

        public bool isLoadingInProgress { get; private set; }

        public void Register(string id, UnityEngine.Object owner, int order, WorldSerializationSaveDelegate save, WorldSerializationLoadDelegate load)
        {
            if (string.IsNullOrEmpty(id) || save == null || load == null)
            {
                throw new ArgumentException("A world section needs an id, a save and a load.");
            }

            // Registering an id again replaces the earlier entry, so participants that re-register
            // on every collection do not pile up duplicates.
            _sections.RemoveAll(s => s.id == id);
            _sections.Add(new Section { id = id, owner = owner, order = order, save = save, load = load });
        }

        public void Save(string slot, Action<bool> onDone)
        {
            // A refused call reports false at once, before returning.
            if (isLoadingInProgress || _isSavingInProgress)
            {
                onDone?.Invoke(false);
                return;
            }

            // StartCoroutine runs SaveRoutine up to its first yield right away, so
            // _isSavingInProgress is already set when this returns.
            StartCoroutine(SaveRoutine(slot, onDone));
        }

        public void Load(string slot, Action<bool> onDone)
        {
            if (isLoadingInProgress || _isSavingInProgress)
            {
                onDone?.Invoke(false);
                return;
            }

            // Set before the coroutine starts, so any Save or Load made while loading is refused.
            isLoadingInProgress = true;
            StartCoroutine(LoadRoutine(slot, onDone));
        }

        private static string GetSlotPath(string slot)
        {
            // Slot "a" maps to a.world in the persistent data folder.
            return Path.Combine(Application.persistentDataPath, slot + ".world");
        }

        private List<Section> CollectSections()
        {
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (behaviour is IWorldSerializationParticipant participant)
                {
                    // Inactive objects are asked too, in instance-id order.
                    participant.RegisterWorldSerialization(this);
                }
            }

            // Unity's == treats destroyed objects as null, so sections with a null owner or one
            // destroyed since registering are dropped here.
            _sections.RemoveAll(s => s.owner == null);
            // A copy, so Register calls made during the run cannot change the list being walked.
            var ordered = new List<Section>(_sections);
            // Ascending order, then ordinal id: a section of order 10 runs before one of order
            // 100, and two sections of order 100 run in id order.
            ordered.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : string.CompareOrdinal(a.id, b.id));
            return ordered;
        }

        private IEnumerator SaveRoutine(string slot, Action<bool> onDone)
        {
            _isSavingInProgress = true;
            var payloads = new List<(string id, byte[] bytes)>();
            yield return SaveSections(CollectSections(), payloads);
            bool success = !_sectionFailed;

            if (success)
            {
                try
                {
                    string path = GetSlotPath(slot);
                    // Creates the folder if needed; FileMode.Create truncates any earlier file in
                    // the slot.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                    using (var writer = new BinaryWriter(file, Encoding.UTF8))
                    {
                        // Layout: three magic bytes, the version, the section count, then for each
                        // section a length-prefixed UTF-8 id, the payload length and the payload,
                        // which is the order ReadSlotFile expects.
                        Tools.WriteSerializationMagic(writer, 'W', 'L', 'D');
                        writer.Write(FileVersion);
                        writer.Write(payloads.Count);
                        foreach ((string id, byte[] bytes) in payloads)
                        {
                            writer.Write(id);
                            writer.Write(bytes.Length);
                            writer.Write(bytes);
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[WorldSerializer] Writing slot '{slot}' failed: {e.Message}");
                    success = false;
                }
            }

            // Cleared before onDone, so the callback can start another save or load.
            _isSavingInProgress = false;
            onDone?.Invoke(success);
        }

        // Passes the routine's yields on; an exception marks the section failed.
        private IEnumerator RunSection(Section section, IEnumerator routine, string verb)
        {
            _sectionFailed = false;
            while (true)
            {
                object current;
                // C# forbids yield return inside a try that has a catch, so the routine is stepped
                // here and its value yielded outside; a null routine counts as an empty success.
                try
                {
                    if (routine == null || !routine.MoveNext())
                    {
                        yield break;
                    }

                    current = routine.Current;
                }
                catch (Exception e)
                {
                    Debug.LogError($"[WorldSerializer] {verb} section '{section.id}' failed: {e.Message}");
                    _sectionFailed = true;
                    yield break;
                }

                // Yielded up to Unity's coroutine runner, which honours the waits and nested
                // coroutines the section returns.
                yield return current;
            }
        }

        private static Dictionary<string, byte[]> ReadSlotFile(string path)
        {
            var result = new Dictionary<string, byte[]>();
            // The whole file is read into memory first, and a missing or unreadable file throws to
            // the caller.
            using (var file = new MemoryStream(File.ReadAllBytes(path), false))
            using (var reader = new BinaryReader(file, Encoding.UTF8))
            {
                Tools.ReadSerializationMagic(reader, file, 'W', 'L', 'D', "world file");
                if (reader.ReadInt32() != FileVersion)
                {
                    throw new InvalidDataException("The world file has an unknown version.");
                }

                int count = reader.ReadInt32();
                if (count < 0)
                {
                    throw new InvalidDataException("The world file has an invalid section count.");
                }

                for (int i = 0; i < count; i++)
                {
                    string id = reader.ReadString();
                    int length = reader.ReadInt32();
                    // Checks the length against the bytes still unread: 12 declared with 10 left
                    // is rejected as truncated, so ReadBytes never returns short.
                    if (length < 0 || length > file.Length - file.Position)
                    {
                        throw new InvalidDataException($"The world section '{id}' is truncated.");
                    }

                    // A repeated id is refused rather than overwritten.
                    if (!result.TryAdd(id, reader.ReadBytes(length)))
                    {
                        throw new InvalidDataException($"The world section '{id}' appears twice.");
                    }
                }

                // Bytes after the last declared section also make the file invalid.
                if (file.Position != file.Length)
                {
                    throw new InvalidDataException("The world file contains trailing data.");
                }
            }

            return result;
        }

        private IEnumerator SaveSections(List<Section> sections, List<(string id, byte[] bytes)> payloads)
        {
            _sectionFailed = false;
            foreach (Section section in sections)
            {
                // Each section writes into its own fresh stream, which is copied into payloads
                // only after its routine finishes cleanly.
                var stream = new MemoryStream();
                yield return RunSection(section, section.save(stream), "Saving");
                if (_sectionFailed)
                {
                    // Stops at the first failure, leaving payloads with only the sections before
                    // it.
                    yield break;
                }

                payloads.Add((section.id, stream.ToArray()));
            }
        }

        // The sections it ran, the failed one included, are kept in _loadedSections.
        private IEnumerator LoadSections(List<Section> sections, Dictionary<string, byte[]> payloads)
        {
            _sectionFailed = false;
            _loadedSections.Clear();
            // Carried player state and the command service are cleared before any section loads,
            // on the restore pass as well.
            ClearForWorldLoad();
            foreach (Section section in sections)
            {
                if (!payloads.TryGetValue(section.id, out byte[] bytes))
                {
                    // A section with no payload in the file is not loaded and keeps its current
                    // state.
                    continue;
                }

                _loadedSections.Add(section);
                yield return RunSection(section, section.load(new MemoryStream(bytes, false)), "Loading");
                if (_sectionFailed)
                {
                    yield break;
                }
            }
        }

        private static void ClearForWorldLoad()
        {
            World.playerController?.ClearCarriedStateForWorldLoad();
            World.commandService?.ClearForWorldLoad();
        }

        // The sections that give back what ClearForWorldLoad drops: the player's.
        private static bool RestoresClearedState(Section section)
        {
            return section.owner != null && section.owner == World.playerController;
        }

        /// <summary>
        /// Reads the whole file first, so a malformed file changes nothing. The running game is then saved in memory; when
        /// a section fails half way (a save this game cannot take), the sections that had run, and those that give back
        /// what the clearing dropped, load that copy again, so the game is as it was.
        /// </summary>
        private IEnumerator LoadRoutine(string slot, Action<bool> onDone)
        {
            bool success = false;
            Dictionary<string, byte[]> payloads = null;
            try
            {
                payloads = ReadSlotFile(GetSlotPath(slot));
            }
            catch (Exception e)
            {
                Debug.LogError($"[WorldSerializer] Reading slot '{slot}' failed: {e.Message}");
            }

            if (payloads != null)
            {
                // The same ordered list serves the snapshot, the load and the restore, which keeps
                // running[i] matched to sections[i].
                List<Section> sections = CollectSections();
                var running = new List<(string id, byte[] bytes)>();
                // Snapshot of the running game through every section's save; if it fails, the load
                // is refused before anything is cleared.
                yield return SaveSections(sections, running);
                if (_sectionFailed)
                {
                    Debug.LogError($"[WorldSerializer] Loading slot '{slot}' refused: the running game could not be kept to return to.");
                }
                else
                {
                    yield return LoadSections(sections, payloads);
                    success = !_sectionFailed;
                    if (!success)
                    {
                        var restore = new Dictionary<string, byte[]>();
                        // running has one entry per section in the same order, because the
                        // snapshot succeeded.
                        for (int i = 0; i < sections.Count; i++)
                        {
                            // Only sections that were run, plus the player section emptied by the
                            // clearing, are restored; the others were never changed.
                            if (_loadedSections.Contains(sections[i]) || RestoresClearedState(sections[i]))
                            {
                                restore.Add(running[i].id, running[i].bytes);
                            }
                        }

                        // The restore pass runs ClearForWorldLoad again and reloads only these
                        // entries; success stays false either way.
                        yield return LoadSections(sections, restore);
                        if (_sectionFailed)
                        {
                            Debug.LogError($"[WorldSerializer] Returning to the game as it was before loading slot '{slot}' failed.");
                        }
                    }
                }
            }

            // Clears the busy flag before reporting, so onDone can start a new save or load.
            isLoadingInProgress = false;
            onDone?.Invoke(success);
        }
    }
}
