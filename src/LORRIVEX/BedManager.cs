/*
 * Handles a bed interaction that runs a chain of callback steps to sleep through the night.
 * OnPrimary asks whether to sleep; if agents are still awake, a second prompt asks to continue,
 * and its message follows the live count from the state display UI. Consent leads through fade to
 * black, a time-of-day change, movies chosen from the children's state, optional child growth, and
 * fade from black. sleepTransitionPending is set for the whole chain, blocks new prompts, and is
 * cleared only in the final step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class BedManager : LogicManagerBase
    {
        [SerializeField] private GameObject missingChildPrefab;
        [SerializeField] private GameObject hungryChildPrefab;
        [SerializeField] private GameObject angryPrefab;
        [SerializeField] private GameObject happyChildPrefab;
        /// <summary>
        /// Time of day after which the plain sleep question is shown; earlier times get the
        /// early-in-the-day wording.
        /// </summary>
        [SerializeField] private float sleepTime = 14f;
        /// <summary>
        /// True while the not-sleeping-yet prompt is open, so count updates only touch that prompt.
        /// </summary>
        private bool waitingForSleepConfirmation;
        private bool sleepTransitionPending;

        private void OnEnable()
        {
            if (World.stateDisplayUI != null)
            {
                World.stateDisplayUI.onAgentsNotSleepingCountChanged += OnAgentsNotSleepingCountChanged;
            }
        }

        private void OnDisable()
        {
            if (World.stateDisplayUI != null)
            {
                World.stateDisplayUI.onAgentsNotSleepingCountChanged -= OnAgentsNotSleepingCountChanged;
            }

            // Cleared so a count event after re-enabling does not act on an earlier prompt.
            waitingForSleepConfirmation = false;
        }

        public override void OnPrimary(LogicData data)
        {
            DayManager dayManager = World.dayManager;
            if (dayManager == null || World.promptUI == null || sleepTransitionPending)
            {
                return;
            }

            // Example: with the default 14, time 20 gives the plain question and passes false as
            // the first prompt argument, while time 9 gives the early wording and passes true.
            bool isDaytime = dayManager.CurrentTimeOfDay > sleepTime;
            string question = isDaytime ? "Sleep?" : "Still early in the day, sleep?";
            World.promptUI.Prompt(!isDaytime, question, OnSleepPromptConsent);
        }

        private void OnAgentsNotSleepingCountChanged(int agentsNotSleeping)
        {
            if (!waitingForSleepConfirmation || World.promptUI == null || !World.promptUI.IsShowing)
            {
                return;
            }

            // When the last agent falls asleep while the prompt is open, the prompt is answered
            // with consent for the player.
            if (agentsNotSleeping <= 0)
            {
                waitingForSleepConfirmation = false;
                World.promptUI.Consent(true);
                return;
            }

            World.promptUI.SetCurrentMessage($"{agentsNotSleeping} are not sleeping yet, continue?");
        }

        private void OnSleepPromptConsent(bool consent)
        {
            if (!consent)
            {
                return;
            }

            int agentsNotSleeping = GetAgentsNotSleepingCount();
            if (agentsNotSleeping <= 0)
            {
                BeginSleep();
                return;
            }

            // Set before prompting, so count changes arriving while the prompt is open update or
            // accept it.
            waitingForSleepConfirmation = true;
            World.promptUI.Prompt(true, $"{agentsNotSleeping} are not sleeping yet, continue?", OnSleepConfirmationConsent);
        }

        private void OnSleepConfirmationConsent(bool consent)
        {
            waitingForSleepConfirmation = false;
            if (consent)
            {
                BeginSleep();
            }
        }

        private int GetAgentsNotSleepingCount()
        {
            return World.stateDisplayUI == null ? 0 : World.stateDisplayUI.GetAgentsNotSleepingCount();
        }

        private void BeginSleep()
        {
            // Guarded so a second consent cannot start another chain.
            if (sleepTransitionPending)
            {
                return;
            }

            sleepTransitionPending = true;
            // Each fadeUI-null branch in the chain calls the next step directly, so the chain
            // still completes and clears sleepTransitionPending.
            if (World.fadeUI == null)
            {
                OnSleepFadeToBlackComplete();
                return;
            }

            World.fadeUI.FadeToBlack(OnSleepFadeToBlackComplete);
        }

        private void OnSleepFadeToBlackComplete()
        {
            // Sets the daytime target true instantly, then false without the instant flag, while
            // the screen is black.
            World.dayManager?.SetDaytimeTarget(true, instant: true);
            World.dayManager?.SetDaytimeTarget(false, instant: false);

            if (World.fadeUI == null)
            {
                PlaySleepMovies(CompleteSleepFadeToBlack);
                return;
            }

            World.fadeUI.Wait(() => PlaySleepMovies(CompleteSleepFadeToBlack));
        }

        private void PlaySleepMovies(Action onComplete)
        {
            // Example: one agent awake and none hungry plays the missing-child movie then the
            // angry one; nobody awake or hungry plays only the happy movie.
            bool anyChildNotSleeping = GetAgentsNotSleepingCount() > 0;
            bool anyChildHungry = World.stateDisplayUI != null && World.stateDisplayUI.GetHungryCount() > 0;
            List<GameObject> moviePrefabs = new List<GameObject>();
            if (anyChildNotSleeping)
            {
                moviePrefabs.Add(missingChildPrefab);
            }

            if (anyChildHungry)
            {
                moviePrefabs.Add(hungryChildPrefab);
            }

            if (moviePrefabs.Count == 0)
            {
                moviePrefabs.Add(happyChildPrefab);
            }
            else
            {
                moviePrefabs.Add(angryPrefab);
            }

            PlayMovies(moviePrefabs, onComplete);
        }

        private void PlayMovies(IReadOnlyList<GameObject> moviePrefabs, Action onComplete)
        {
            Movie2DManager movieManager = World.movie2DManager;
            if (movieManager == null)
            {
                onComplete?.Invoke();
                return;
            }

            movieManager.PlayMovies(moviePrefabs, onComplete);
        }

        private void CompleteSleepFadeToBlack()
        {
            bool anyChildNotSleeping = GetAgentsNotSleepingCount() > 0;
            bool anyChildHungry = World.stateDisplayUI != null && World.stateDisplayUI.GetHungryCount() > 0;
            // Children grow only when every agent is asleep and none is hungry; growth then
            // continues into the fade-from-black wait.
            if (World.singleplayer != null && !anyChildNotSleeping && !anyChildHungry)
            {
                World.singleplayer.GrowChildren(WaitBeforeFadeFromBlack);
                return;
            }

            WaitBeforeFadeFromBlack();
        }

        private void WaitBeforeFadeFromBlack()
        {
            if (World.fadeUI == null)
            {
                BeginSleepFadeFromBlack();
                return;
            }

            World.fadeUI.WaitBeforeFadeFromBlack(BeginSleepFadeFromBlack);
        }

        private void BeginSleepFadeFromBlack()
        {
            // Snaps the daytime target to false while the screen is still black.
            World.dayManager?.SetDaytimeTarget(false, instant: true);
            if (World.fadeUI == null)
            {
                CompleteSleepFadeFromBlack();
                return;
            }

            World.fadeUI.FadeFromBlack(CompleteSleepFadeFromBlack);
        }

        private void CompleteSleepFadeFromBlack()
        {
            // Stations are stopped and the pending flag cleared only once the screen is visible
            // again.
            World.commandService?.StopAllLORRIVEXStations();
            sleepTransitionPending = false;
            // Once more than 600 children exist, an end-of-episode prompt appears, and declining
            // quits the application.
            if (World.singleplayer != null && World.singleplayer.GetCurrentChildCount() > 600)
            {
                World.promptUI.Prompt(true, "You've reached the end of the Episode! Continue?", (bool consent) =>
                {
                    if (!consent)
                    {
                        Application.Quit();
                    }
                });
            }
        }
    }
}
