using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The children's hunger: what they want today, raising it each night, and counting the hungry ones.
    /// </summary>
    public class LORRIVEXHungerBehavior : MonoBehaviour
    {
        public event Action onHungerIncreased;
        public event Action onDrinkSucceeded;
        public event Action onHungerTypeChanged;

        /// <summary>How each hunger type is shown, in the order of <see cref="HungerType"/>.</summary>
        [SerializeField] private HungerTypeInfo[] hungerTypeInfos;

        private HungerType _hungerType;
        /// <summary>How hungry each child is, by handle; a child without an entry is at zero.</summary>
        private readonly Dictionary<Handle, int> _hungerLevels = new Dictionary<Handle, int>();
        /// <summary>Count requests with the frame they were made on; each is answered on a later frame.</summary>
        private readonly List<(int frame, Faction faction, Action<uint> onCount)> _pendingCounts = new List<(int, Faction, Action<uint>)>();

        /// <summary>How the current hunger type is shown.</summary>
        public HungerTypeInfo CurrentHungerTypeInfo =>
            hungerTypeInfos != null && (int)_hungerType < hungerTypeInfos.Length ? hungerTypeInfos[(int)_hungerType] : null;

        /// <summary>Counts the hungry instances of <paramref name="faction"/>; <paramref name="onCount"/> gets the count once it is read back.</summary>
        public void GetHungryInstanceCount(Faction faction, Action<uint> onCount)
        {
            _pendingCounts.Add((Time.frameCount, faction, onCount));
        }

        /// <summary>Answers the count requests made on earlier frames, as the read-back would.</summary>
        private void Update()
        {
            int ready = 0;
            while (ready < _pendingCounts.Count && _pendingCounts[ready].frame < Time.frameCount)
            {
                ready++;
            }

            var due = _pendingCounts.GetRange(0, ready);
            _pendingCounts.RemoveRange(0, ready);
            foreach (var request in due)
            {
                request.onCount?.Invoke(CountHungry(request.faction));
            }
        }

        /// <summary>The resident instances of <paramref name="faction"/> whose hunger is above zero.</summary>
        private uint CountHungry(Faction faction)
        {
            uint count = 0;
            foreach (KeyValuePair<Handle, int> level in _hungerLevels)
            {
                Template template = World.lorrivex != null ? World.lorrivex.GetTemplateFromHandle(level.Key) : null;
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

        /// <summary>Makes every child one step hungrier.</summary>
        public void IncreaseHunger()
        {
            LORRIVEXManager lorrivex = World.lorrivex;
            if (lorrivex != null)
            {
                IReadOnlyList<LORRIVEXTemplateEntry> entries = lorrivex.GetTemplateEntries();
                bool[] childTemplates = GetChildTemplates(lorrivex, entries);
                int remaining = 0;
                foreach (LORRIVEXTemplateEntry entry in entries)
                {
                    remaining += entry != null ? entry.count : 0;
                }

                // Walk the stable indices until every resident instance has been met.
                for (int stableIndex = 0; stableIndex < ushort.MaxValue && remaining > 0; stableIndex++)
                {
                    Handle handle = new Handle { stableIndex = (ushort)stableIndex };
                    int templateIndex = lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(handle));
                    if (templateIndex < 0)
                    {
                        continue;
                    }

                    remaining--;
                    if (childTemplates[templateIndex])
                    {
                        _hungerLevels.TryGetValue(handle, out int level);
                        _hungerLevels[handle] = level + 1;
                    }
                }
            }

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

        /// <summary>
        /// The children's templates: the command template when command mode has one, otherwise every PLAYER template
        /// but the possessed body's.
        /// </summary>
        private static bool[] GetChildTemplates(LORRIVEXManager lorrivex, IReadOnlyList<LORRIVEXTemplateEntry> entries)
        {
            Template commandTemplate = World.commandService?.CommandTemplate;
            Handle body = World.playerController != null ? World.playerController.PossessedHandle : Handle.Null;
            int bodyTemplateIndex = body.isNull ? -1 : lorrivex.GetTemplateIndexFromPhysical(lorrivex.ResolveHandle(body));
            bool[] childTemplates = new bool[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                Template template = entries[i]?.template;
                childTemplates[i] = template != null && (commandTemplate != null
                    ? template == commandTemplate
                    : template.faction == Faction.PLAYER && i != bodyTemplateIndex);
            }

            return childTemplates;
        }
    }
}
