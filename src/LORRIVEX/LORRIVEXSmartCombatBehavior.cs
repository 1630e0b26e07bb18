/*
 * Tracks groups of units sent to attack a common target and hands each group's resolved physical
 * indices to a GPU visitor. StartAttacking builds a group from valid sources that are not
 * prevented, first pulling each source out of any earlier group. StopAttacking and the per-frame
 * pruning shrink groups, and a group that loses all its sources or its target is removed and its
 * buffer released. VisitActiveCombatGroups resolves every source handle again on each call and
 * uploads the indices into a per-group ComputeBuffer, which is reused while it is large enough.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXSmartCombatBehavior : MonoBehaviour
    {
        /// <summary>
        /// One attack order: the sources attacking one target, the faction taken from the first
        /// source, and a GPU buffer holding the sources' resolved indices.
        /// </summary>
        private sealed class CombatGroup
        {
            public Handle target;
            public Faction sourceFaction;
            public readonly List<Handle> sources = new List<Handle>();
            /// <summary>
            /// Only ever grown, never shrunk; released when the group is removed or the behaviour
            /// is destroyed.
            /// </summary>
            public ComputeBuffer sourcePhysicalIndices;
        }

        private readonly List<CombatGroup> _groups = new List<CombatGroup>();
        /// <summary>
        /// Maps a handle to the Time.time until which it may not join a new group; IsPrevented
        /// drops an entry once it finds it expired.
        /// </summary>
        private readonly Dictionary<Handle, float> _preventedUntil = new Dictionary<Handle, float>();
        /// <summary>
        /// Shared staging array for uploads, reused across groups and grown to the largest group
        /// seen.
        /// </summary>
        private uint[] _physicalScratch = new uint[0];

        /// <summary>
        /// Sums over the current groups without pruning, so the count can include sources whose
        /// handles became invalid since the last Update.
        /// </summary>
        public int ActiveSourceCount
        {
            get
            {
                int count = 0;
                foreach (CombatGroup group in _groups)
                {
                    count += group.sources.Count;
                }

                return count;
            }
        }

        public bool IsAssigned(Handle handle)
        {
            return FindGroupOf(handle) != null;
        }

        /// <summary>
        /// Returns false when the manager is missing, sources is null, the target is invalid or no
        /// source survives filtering. Example: sources {A, B, T} attacking T with B prevented gives
        /// a group holding only A.
        /// </summary>
        public bool StartAttacking(Handle[] sources, Handle target)
        {
            LORRIVEXManager lorrivex = World.lorrivex;
            if (lorrivex == null || sources == null || !lorrivex.IsHandleValid(target))
            {
                return false;
            }

            var group = new CombatGroup { target = target };
            foreach (Handle source in sources)
            {
                if (!lorrivex.IsHandleValid(source) || source == target || IsPrevented(source))
                {
                    continue;
                }

                // Done before adding, so the unit leaves its earlier group; that group is removed
                // if this empties it.
                RemoveSource(source);
                group.sources.Add(source);
            }

            if (group.sources.Count == 0)
            {
                return false;
            }

            // The faction comes from the first accepted source only, so a mixed group reports that
            // one faction.
            Template template = lorrivex.GetTemplateFromHandle(group.sources[0]);
            group.sourceFaction = template != null ? template.faction : default;
            _groups.Add(group);
            return true;
        }

        /// <summary>
        /// Returns false without calling the visitor when no group remains after pruning, or when
        /// the visitor or manager is null. The visitor gets the buffer, the number of valid entries
        /// (the buffer may be longer) and the faction.
        /// </summary>
        public bool VisitActiveCombatGroups(Action<ComputeBuffer, int, Faction> visitor)
        {
            RemoveEndedGroups();
            if (_groups.Count == 0 || visitor == null || World.lorrivex == null)
            {
                return false;
            }

            // Iterates a copy, so a visitor that starts or stops attacks does not break the loop.
            foreach (CombatGroup group in _groups.ToArray())
            {
                int count = group.sources.Count;
                if (_physicalScratch.Length < count)
                {
                    _physicalScratch = new uint[count];
                }

                for (int i = 0; i < count; i++)
                {
                    _physicalScratch[i] = World.lorrivex.ResolveHandle(group.sources[i]);
                }

                // Reallocates only when too small; e.g. a buffer of 8 keeps serving a group that
                // shrinks to 5, and the visitor is told 5.
                if (group.sourcePhysicalIndices == null || group.sourcePhysicalIndices.count < count)
                {
                    group.sourcePhysicalIndices?.Release();
                    group.sourcePhysicalIndices = new ComputeBuffer(count, sizeof(uint));
                }

                group.sourcePhysicalIndices.SetData(_physicalScratch, 0, 0, count);
                visitor(group.sourcePhysicalIndices, count, group.sourceFaction);
            }

            return true;
        }

        // duration is in seconds.
        public void PreventAttacker(Handle handle, float duration)
        {
            // Overwrites any earlier window, so a shorter duration can shorten a prevention. Units
            // already in a group stay there; only later StartAttacking calls skip them.
            _preventedUntil[handle] = Time.time + duration;
        }

        public void StopAttacking(Handle[] handles)
        {
            if (handles == null)
            {
                return;
            }

            foreach (Handle handle in handles)
            {
                RemoveSource(handle);
            }
        }

        /// <summary>
        /// Rebuilds each handle from its stable index alone and removes it from whatever group
        /// holds it.
        /// </summary>
        public void StopAttacking(CommandOwnershipToken owner)
        {
            if (owner == null)
            {
                return;
            }

            foreach (ushort stableIndex in owner.StableIndices)
            {
                RemoveSource(new Handle { stableIndex = stableIndex });
            }
        }

        /// <summary>
        /// Pruning every frame drops invalid targets and sources even when nothing visits the
        /// groups.
        /// </summary>
        private void Update()
        {
            RemoveEndedGroups();
        }

        private void OnDestroy()
        {
            foreach (CombatGroup group in _groups)
            {
                group.sourcePhysicalIndices?.Release();
            }

            _groups.Clear();
        }

        /// <summary>
        /// Prevented while Time.time is strictly before the stored time; at or after it the entry
        /// is removed and false is returned.
        /// </summary>
        private bool IsPrevented(Handle handle)
        {
            if (!_preventedUntil.TryGetValue(handle, out float until))
            {
                return false;
            }

            if (Time.time < until)
            {
                return true;
            }

            _preventedUntil.Remove(handle);
            return false;
        }

        /// <summary>
        /// Linear scan over groups and their source lists, returning the first group that holds the
        /// handle.
        /// </summary>
        private CombatGroup FindGroupOf(Handle handle)
        {
            foreach (CombatGroup group in _groups)
            {
                if (group.sources.Contains(handle))
                {
                    return group;
                }
            }

            return null;
        }

        private void RemoveSource(Handle handle)
        {
            CombatGroup group = FindGroupOf(handle);
            if (group == null)
            {
                return;
            }

            group.sources.Remove(handle);
            if (group.sources.Count == 0)
            {
                RemoveGroup(group);
            }
        }

        /// <summary>
        /// With no manager every group is removed; otherwise invalid sources are stripped first,
        /// then a group goes if its target is invalid or no source is left.
        /// </summary>
        private void RemoveEndedGroups()
        {
            LORRIVEXManager lorrivex = World.lorrivex;
            foreach (CombatGroup group in _groups.ToArray())
            {
                if (lorrivex != null)
                {
                    group.sources.RemoveAll(source => !lorrivex.IsHandleValid(source));
                }

                if (lorrivex == null || !lorrivex.IsHandleValid(group.target) || group.sources.Count == 0)
                {
                    RemoveGroup(group);
                }
            }
        }

        /// <summary>
        /// The buffer is released here because this is where a group leaves the list, apart from
        /// the clearing in OnDestroy.
        /// </summary>
        private void RemoveGroup(CombatGroup group)
        {
            _groups.Remove(group);
            group.sourcePhysicalIndices?.Release();
        }
    }
}
