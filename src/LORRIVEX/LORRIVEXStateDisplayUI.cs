/*
 * Keeps a small on-screen tally for the player faction: one entry for how many instances are
 * hungry, one for how many are not yet sleeping, and a total-count label. Hunger, deletion,
 * instance-count and station-assignment events all lead to one of two methods. RequestHungryCount
 * fetches the hungry count through a callback and then redraws. RefreshDisplay recomputes the
 * sleeping figures and updates the entries. When a tally reaches zero its entry stays visible at 0
 * and a victory audio group plays once, until the tally rises again or RunOvernight re-arms it;
 * OnDisable unsubscribes and zeroes all state so a later OnEnable starts fresh.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXStateDisplayUI : MonoBehaviour, IRunOvernight
    {
        [SerializeField] private Transform entriesContainer;
        [SerializeField] private LORRIVEXStateDisplayEntry entryPrefab;
        [SerializeField] private Sprite sleepingThumbnail;
        [SerializeField] private AudioGroup hungerVictoryAudioGroup;
        [SerializeField] private AudioGroup sleepingVictorAudioGroup;
        [SerializeField] private LORRIVEXHungerBehavior hungerBehavior;
        [SerializeField] private TMP_Text totalCountText;

        /// <summary>
        /// Entries are created lazily from entryPrefab when first needed and destroyed by
        /// ClearEntries; null means not created yet.
        /// </summary>
        private LORRIVEXStateDisplayEntry _hungerEntry;
        private LORRIVEXStateDisplayEntry _sleepingEntry;
        private int _hungryTotal;
        /// <summary>
        /// True between issuing GetHungryInstanceCount and its callback; triggers that arrive
        /// meanwhile only set _hungryCountRefreshQueued, so at most one request is in flight and at
        /// most one follow-up runs after it.
        /// </summary>
        private bool _hungryCountRequestPending;
        private bool _hungryCountRefreshQueued;
        /// <summary>
        /// Captured by each request; bumping it makes any outstanding callback return without
        /// touching state.
        /// </summary>
        private int _hungryCountRequestVersion;
        private int _totalPlayerCount;
        private int _agentsNotSleepingCount;
        /// <summary>
        /// Set once that entry's victory sound has played at zero; cleared when the tally goes
        /// above zero, by RunOvernight and by OnDisable.
        /// </summary>
        private bool _hungerCompletionShown;
        private bool _sleepingCompletionShown;
        /// <summary>
        /// Fallback sleeping set, read for the count only when World.lorrivexStationManager is
        /// null.
        /// </summary>
        private readonly HashSet<Handle> _sleepingPlayerHandles = new HashSet<Handle>();

        /// <summary>
        /// Raised from RefreshDisplay only when the not-sleeping count actually changes, carrying
        /// the new value.
        /// </summary>
        public event System.Action<int> onAgentsNotSleepingCountChanged;

        public int GetAgentsNotSleepingCount()
        {
            return _agentsNotSleepingCount;
        }

        public int GetHungryCount()
        {
            return _hungryTotal;
        }

        private void OnEnable()
        {
            if (hungerBehavior != null)
            {
                // Both hunger events re-fetch the count; a hunger type change only redraws, since
                // the thumbnail comes from CurrentHungerTypeInfo.
                hungerBehavior.onHungerIncreased += RequestHungryCount;
                hungerBehavior.onDrinkSucceeded += RequestHungryCount;
                hungerBehavior.onHungerTypeChanged += RefreshDisplay;
            }

            if (World.lorrivexUtilities != null)
            {
                World.lorrivexUtilities.onHungerChanged += OnHungerChanged;
            }

            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
                World.lorrivex.onLORRIVEXInstanceCountChanged += RefreshTotalPlayerCount;
            }

            LORRIVEXStation.onStationAssignmentChange += OnStationAssignmentChange;
            // RefreshTotalPlayerCount already ends with RequestHungryCount, so the next call
            // either queues one follow-up or, if that callback has already run, issues a second
            // request.
            RefreshTotalPlayerCount();
            RequestHungryCount();
        }

        private void OnDisable()
        {
            if (hungerBehavior != null)
            {
                hungerBehavior.onHungerIncreased -= RequestHungryCount;
                hungerBehavior.onDrinkSucceeded -= RequestHungryCount;
                hungerBehavior.onHungerTypeChanged -= RefreshDisplay;
                // Invalidates an in-flight hunger request; its callback will see a different
                // version and be dropped.
                _hungryCountRequestVersion++;
            }

            if (World.lorrivexUtilities != null)
            {
                World.lorrivexUtilities.onHungerChanged -= OnHungerChanged;
            }

            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
                World.lorrivex.onLORRIVEXInstanceCountChanged -= RefreshTotalPlayerCount;
            }

            LORRIVEXStation.onStationAssignmentChange -= OnStationAssignmentChange;

            // The pending flag is reset too, so OnEnable can issue a fresh request at once even if
            // an old callback never returns.
            _hungryTotal = 0;
            _hungryCountRequestPending = false;
            _hungryCountRefreshQueued = false;
            _sleepingPlayerHandles.Clear();
            _totalPlayerCount = 0;
            _agentsNotSleepingCount = 0;
            _hungerCompletionShown = false;
            _sleepingCompletionShown = false;
            ClearEntries();
        }

        public void RunOvernight()
        {
            // Re-arms both victory sounds and destroys the entries so the next refresh recreates
            // them.
            _hungerCompletionShown = false;
            _sleepingCompletionShown = false;
            ClearEntries();
            RequestHungryCount();
        }

        private void RequestHungryCount()
        {
            if (hungerBehavior == null)
                return;

            // Only one request is in flight at a time; extra triggers collapse into a single
            // queued follow-up.
            if (_hungryCountRequestPending)
            {
                _hungryCountRefreshQueued = true;
                return;
            }

            // Behavior and version are captured so the callback can tell whether the field was
            // re-pointed or the component disabled since the request was made.
            var behavior = hungerBehavior;
            int requestVersion = _hungryCountRequestVersion;
            _hungryCountRequestPending = true;
            behavior.GetHungryInstanceCount(Faction.PLAYER, count =>
            {
                // A stale callback returns early and leaves the pending and queued flags
                // untouched.
                if (hungerBehavior != behavior || requestVersion != _hungryCountRequestVersion)
                    return;

                _hungryCountRequestPending = false;
                // Clamps a count above int.MaxValue rather than letting the cast wrap.
                _hungryTotal = (int)(count > int.MaxValue ? int.MaxValue : count);
                RefreshDisplay();

                // The follow-up runs after the display update, giving one more fetch to catch
                // changes that arrived mid-request.
                if (_hungryCountRefreshQueued)
                {
                    _hungryCountRefreshQueued = false;
                    RequestHungryCount();
                }
            });
        }

        private void OnHungerChanged(LORRIVEXUtilities.InfoDeltaResult result)
        {
            if (!result.requestSucceeded)
                return;

            if (result.faction != Faction.PLAYER)
                return;

            RequestHungryCount();
        }

        private void OnStationAssignmentChange(Handle handle, Template template)
        {
            // LORRIVEXStation sends a null template on removal, so removals and non-player
            // assignments both drop the handle from the fallback set.
            if (template == null || template.faction != Faction.PLAYER)
            {
                RemoveSleepingHandle(handle);
                RefreshDisplay();
                return;
            }

            // Only a sleeping-station assignment counts; a move to any other kind of station
            // removes the handle.
            bool isSleepingAssignment = World.lorrivexStationManager != null &&
                                        World.lorrivexStationManager.IsHandleAssignedToSleepingStation(handle);
            if (!isSleepingAssignment)
            {
                RemoveSleepingHandle(handle);
                RefreshDisplay();
                return;
            }

            _sleepingPlayerHandles.Add(handle);
            RefreshDisplay();
        }

        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            RemoveSleepingHandle(handle);
            // A deleted instance may have been hungry, so the count is fetched again as well as
            // redrawn.
            RequestHungryCount();
            RefreshDisplay();
        }

        private void RemoveSleepingHandle(Handle handle)
        {
            _sleepingPlayerHandles.Remove(handle);
        }

        private void RefreshTotalPlayerCount()
        {
            // Starts at zero, so a missing service, a missing command template or an out-of-range
            // index all show 0 children.
            _totalPlayerCount = 0;
            var commandTemplate = World.commandService?.CommandTemplate;
            if (World.lorrivex != null && commandTemplate != null)
            {
                int templateIndex = World.lorrivex.GetTemplateIndex(commandTemplate);
                var templateEntries = World.lorrivex.GetTemplateEntries();
                if (templateIndex >= 0 && templateIndex < templateEntries.Count)
                {
                    // The command template's entry count is taken as the player total; negatives
                    // clamp to 0.
                    _totalPlayerCount = Mathf.Max(0, templateEntries[templateIndex].count);
                }
            }

            RequestHungryCount();
        }

        private void RefreshDisplay()
        {
            if (totalCountText != null)
            {
                totalCountText.text = $"{_totalPlayerCount} Children";
            }

            int sleepingCount;
            if (World.lorrivexStationManager != null)
            {
                // The station manager's count wins; the local handle set is used only without a
                // manager.
                sleepingCount = World.lorrivexStationManager.GetSleepingInstanceCount(Faction.PLAYER);
            }
            else
            {
                sleepingCount = _sleepingPlayerHandles.Count;
            }

            // For example, 10 players with 7 sleeping gives 3; 12 sleeping against 10 players
            // clamps to 0 rather than going negative.
            int notSleepingCount = Mathf.Max(0, _totalPlayerCount - sleepingCount);
            if (notSleepingCount != _agentsNotSleepingCount)
            {
                _agentsNotSleepingCount = notSleepingCount;
                onAgentsNotSleepingCountChanged?.Invoke(_agentsNotSleepingCount);
            }

            Sprite hungerThumbnail = hungerBehavior != null ? hungerBehavior.CurrentHungerTypeInfo?.icon : null;

            UpdateEntry(ref _hungerEntry, hungerThumbnail, _hungryTotal, hungerVictoryAudioGroup, ref _hungerCompletionShown);
            // The sleeping entry shows only once at least one instance sleeps; with none it is
            // hidden rather than destroyed, so the object is reused later.
            if (sleepingCount > 0)
            {
                // createEntryWhenComplete lets this entry be built even when everyone is already
                // asleep and the value is 0, so the zero state still appears.
                UpdateEntry(ref _sleepingEntry, sleepingThumbnail, _agentsNotSleepingCount, sleepingVictorAudioGroup, ref _sleepingCompletionShown, createEntryWhenComplete: true);
            }
            else
            {
                HideEntry(_sleepingEntry);
            }
        }

        /// <summary>
        /// Shows current in entry, creating it under entriesContainer (or this transform) if
        /// needed. At zero or below, the entry shows 0 and the victory group plays once per
        /// completionShown cycle. If there is no entry yet and createEntryWhenComplete is false,
        /// nothing is created and no sound plays. Any positive value re-arms completionShown.
        /// </summary>
        private void UpdateEntry(ref LORRIVEXStateDisplayEntry entry, Sprite thumbnail, int current, AudioGroup victoryAudioGroup, ref bool completionShown, bool createEntryWhenComplete = false)
        {
            if (current <= 0)
            {
                if (entry == null)
                {
                    if (!createEntryWhenComplete)
                        return;
                    if (entryPrefab == null)
                        return;

                    var parent = entriesContainer != null ? entriesContainer : transform;
                    entry = Instantiate(entryPrefab, parent);
                }

                entry.SetDisplay(thumbnail, 0);
                entry.gameObject.SetActive(true);

                if (!completionShown)
                {
                    completionShown = true;
                    if (victoryAudioGroup != null)
                    {
                        World.soundManager?.PlayAudioGroup(victoryAudioGroup);
                    }
                }
                return;
            }

            // Going above zero re-arms the sound, so a later return to zero plays it again.
            completionShown = false;
            if (entry == null)
            {
                if (entryPrefab == null)
                    return;

                var parent = entriesContainer != null ? entriesContainer : transform;
                entry = Instantiate(entryPrefab, parent);
            }

            entry.SetDisplay(thumbnail, current);
            entry.gameObject.SetActive(true);
        }

        private void HideEntry(LORRIVEXStateDisplayEntry entry)
        {
            if (entry != null)
            {
                entry.gameObject.SetActive(false);
            }
        }

        private void ClearEntries()
        {
            // Destroying rather than hiding means the next RefreshDisplay builds new entries from
            // entryPrefab.
            if (_hungerEntry != null)
            {
                Destroy(_hungerEntry.gameObject);
            }

            if (_sleepingEntry != null)
            {
                Destroy(_sleepingEntry.gameObject);
            }

            _hungerEntry = null;
            _sleepingEntry = null;
        }
    }
}
