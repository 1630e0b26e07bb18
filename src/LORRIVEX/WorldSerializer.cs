using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Saves and loads the world: each participant registers a section, and the sections are written into one file per
    /// slot and read back in their order.
    /// </summary>
    [DisallowMultipleComponent]
    public class WorldSerializer : MonoBehaviour
    {
        private const int FileVersion = 1;

        private sealed class Section
        {
            public string id;
            public UnityEngine.Object owner;
            public int order;
            public WorldSerializationSaveDelegate save;
            public WorldSerializationLoadDelegate load;
        }

        private readonly List<Section> _sections = new List<Section>();
        private bool _isSavingInProgress;
        private bool _sectionFailed;

        public bool isLoadingInProgress { get; private set; }

        /// <summary>
        /// Registers a section; a section with the same id replaces the earlier one.
        /// </summary>
        public void Register(string id, UnityEngine.Object owner, int order, WorldSerializationSaveDelegate save, WorldSerializationLoadDelegate load)
        {
            if (string.IsNullOrEmpty(id) || save == null || load == null)
            {
                throw new ArgumentException("A world section needs an id, a save and a load.");
            }

            _sections.RemoveAll(s => s.id == id);
            _sections.Add(new Section { id = id, owner = owner, order = order, save = save, load = load });
        }

        public void Save(string slot, Action<bool> onDone)
        {
            if (isLoadingInProgress || _isSavingInProgress)
            {
                onDone?.Invoke(false);
                return;
            }

            StartCoroutine(SaveRoutine(slot, onDone));
        }

        public void Load(string slot, Action<bool> onDone)
        {
            if (isLoadingInProgress || _isSavingInProgress)
            {
                onDone?.Invoke(false);
                return;
            }

            isLoadingInProgress = true;
            StartCoroutine(LoadRoutine(slot, onDone));
        }

        private static string GetSlotPath(string slot)
        {
            return Path.Combine(Application.persistentDataPath, slot + ".world");
        }

        private List<Section> CollectSections()
        {
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (behaviour is IWorldSerializationParticipant participant)
                {
                    participant.RegisterWorldSerialization(this);
                }
            }

            _sections.RemoveAll(s => s.owner == null);
            var ordered = new List<Section>(_sections);
            ordered.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : string.CompareOrdinal(a.id, b.id));
            return ordered;
        }

        private IEnumerator SaveRoutine(string slot, Action<bool> onDone)
        {
            _isSavingInProgress = true;
            bool success = true;
            var payloads = new List<(string id, byte[] bytes)>();

            foreach (Section section in CollectSections())
            {
                var stream = new MemoryStream();
                yield return RunSection(section, section.save(stream), "Saving");
                if (_sectionFailed)
                {
                    success = false;
                    break;
                }

                payloads.Add((section.id, stream.ToArray()));
            }

            if (success)
            {
                try
                {
                    string path = GetSlotPath(slot);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string tempPath = path + ".tmp";
                    using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    using (var writer = new BinaryWriter(file, Encoding.UTF8))
                    {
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

                    File.Move(tempPath, path, true);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[WorldSerializer] Writing slot '{slot}' failed: {e.Message}");
                    success = false;
                }
            }

            _isSavingInProgress = false;
            onDone?.Invoke(success);
        }

        /// <summary>
        /// Runs one section's save or load routine, passing its yields on; an exception marks the section failed.
        /// </summary>
        private IEnumerator RunSection(Section section, IEnumerator routine, string verb)
        {
            _sectionFailed = false;
            while (true)
            {
                object current;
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

                yield return current;
            }
        }

        private static Dictionary<string, byte[]> ReadSlotFile(string path)
        {
            var result = new Dictionary<string, byte[]>();
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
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
                    if (length < 0 || length > file.Length - file.Position)
                    {
                        throw new InvalidDataException($"The world section '{id}' is truncated.");
                    }

                    if (!result.TryAdd(id, reader.ReadBytes(length)))
                    {
                        throw new InvalidDataException($"The world section '{id}' appears twice.");
                    }
                }

                if (file.Position != file.Length)
                {
                    throw new InvalidDataException("The world file contains trailing data.");
                }
            }

            return result;
        }

        private IEnumerator LoadRoutine(string slot, Action<bool> onDone)
        {
            bool success = true;
            Dictionary<string, byte[]> payloads = null;
            try
            {
                payloads = ReadSlotFile(GetSlotPath(slot));
            }
            catch (Exception e)
            {
                Debug.LogError($"[WorldSerializer] Reading slot '{slot}' failed: {e.Message}");
                success = false;
            }

            if (success)
            {
                foreach (Section section in CollectSections())
                {
                    if (!payloads.TryGetValue(section.id, out byte[] bytes))
                    {
                        continue;
                    }

                    yield return RunSection(section, section.load(new MemoryStream(bytes, false)), "Loading");
                    if (_sectionFailed)
                    {
                        success = false;
                        break;
                    }
                }
            }

            isLoadingInProgress = false;
            onDone?.Invoke(success);
        }
    }
}
