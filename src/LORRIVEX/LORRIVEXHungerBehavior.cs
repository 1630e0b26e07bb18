/*
 * Tracks a hunger level per instance handle and one global hunger type. IncreaseHunger adds one to
 * every current handle whose template qualifies as a child template, then raises
 * onHungerIncreased. Levels of deleted handles are removed. Hungry counts per faction go through a
 * queue that Update drains with RunDue, so the callback runs from Update rather than inside the
 * request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXHungerBehavior : MonoBehaviour
    {
        public event Action onHungerIncreased;
        public event Action onDrinkSucceeded;
        public event Action onHungerTypeChanged;

        /// <summary>How each hunger type is shown, in the order of <see cref="HungerType"/>.</summary>
        [SerializeField] private HungerTypeInfo[] hungerTypeInfos;

        private HungerType _hungerType;
        private readonly Dictionary<Handle, int> _hungerLevels = new Dictionary<Handle, int>();
        private readonly LaterFrameQueue _pendingCounts = new LaterFrameQueue();

        /// <summary>
        /// Null when no infos are set or when the current type's index lies beyond the array.
        /// </summary>
        public HungerTypeInfo CurrentHungerTypeInfo =>
            hungerTypeInfos != null && (int)_hungerType < hungerTypeInfos.Length ? hungerTypeInfos[(int)_hungerType] : null;

        public void GetHungryInstanceCount(Faction faction, Action<uint> onCount)
        {
            // The count is taken when the callback runs, not when it is requested, so it reflects
            // the levels at that time.
            _pendingCounts.Add(() => onCount?.Invoke(CountHungry(faction)));
        }

        private void Update()
        {
            _pendingCounts.RunDue();
        }

        private uint CountHungry(Faction faction)
        {
            uint count = 0;
            foreach (KeyValuePair<Handle, int> level in _hungerLevels)
            {
                Template template = World.lorrivex != null ? World.lorrivex.GetTemplateFromHandle(level.Key) : null;
                // Any level above zero counts as hungry; handles without a template are skipped.
                if (level.Value > 0 && template != null && template.faction == faction)
                {
                    count++;
                }
            }

            return count;
        }

        public void SetHungerType(HungerType hungerType)
        {
            if (hungerType == _hungerType)
            {
                return;
            }

            _hungerType = hungerType;
            onHungerTypeChanged?.Invoke();
        }

        public void IncreaseHunger()
        {
            LORRIVEXManager lorrivex = World.lorrivex;
            if (lorrivex != null)
            {
                IReadOnlyList<LORRIVEXTemplateEntry> entries = lorrivex.GetTemplateEntries();
                // Builds the table once per call, indexed by template index, and then looks up
                // each handle in it.
                bool[] childTemplates = GetChildTemplates(lorrivex, entries);
                foreach (Handle handle in lorrivex.GetHandles())
                {
                    if (childTemplates[lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(handle))])
                    {
                        _hungerLevels.TryGetValue(handle, out int level);
                        // Handles not yet tracked start at 0, so their first increase sets level
                        // 1.
                        _hungerLevels[handle] = level + 1;
                    }
                }
            }

            // Raised even when no manager exists and no level changed.
            onHungerIncreased?.Invoke();
        }

        private void OnEnable()
        {
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
            }
        }

        private void OnDisable()
        {
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
            }
        }

        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            _hungerLevels.Remove(handle);
        }

        private static bool[] GetChildTemplates(LORRIVEXManager lorrivex, IReadOnlyList<LORRIVEXTemplateEntry> entries)
        {
            Template commandTemplate = World.commandService?.CommandTemplate;
            Handle body = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            // -1 matches no index, so nothing is excluded when nothing is possessed.
            int bodyTemplateIndex = body.isNull ? -1 : lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(body));
            bool[] childTemplates = new bool[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                Template template = entries[i]?.template;
                // With a command template set, only that template qualifies; otherwise every
                // player-faction template except the possessed body's does. For example, with no
                // command template, player templates 0 and 2, and the body on template 2, only
                // index 0 is marked.
                childTemplates[i] = template != null && (commandTemplate != null
                    ? template == commandTemplate
                    : template.faction == Faction.PLAYER && i != bodyTemplateIndex);
            }

            return childTemplates;
        }
    }
}
