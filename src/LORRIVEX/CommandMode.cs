/*
 * Runs command mode for the children. It builds the follow, attack, pickup, station and auto-build
 * controllers around the shared ownership service and links them. It turns the player's
 * command-lock clicks and long secondary presses into commands. Each frame it ticks every
 * controller, then redraws hover outlines and HUD markers. Other systems call in to startle
 * carriers, stop stations, reset for a world load or send free agents to a point.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    public class CommandMode : MonoBehaviour
    {
        [SerializeField] private Template commandTemplate;

        [Header("Aim and HUD")]
        [SerializeField] private Camera commandCamera;
        [SerializeField] private float commandReachDistance = 30f;
        [SerializeField] private Mesh hudQuadMesh;
        [SerializeField] private float hudHeight = 1.5f;
        [SerializeField] private Material dropoffHudMaterial;
        [SerializeField] private Material gotoHudMaterial;
        [SerializeField] private Material constructionHudMaterial;
        [SerializeField] private Material attackHudMaterial;
        [SerializeField] private Material pickupHudMaterial;
        [SerializeField] private Material lockedHudMaterial;
        [SerializeField] private Color pickupHoverColor = new Color(1f, 0.8f, 0.2f);
        [SerializeField] private Color selectionColor = new Color(0.2f, 0.8f, 1f);
        [SerializeField] private Color constructionColor = new Color(0.4f, 1f, 0.4f);

        [Header("Audio")]
        [SerializeField] private AudioGroup commandStartAudio;
        [SerializeField] private AudioGroup commandStopAudio;
        [SerializeField] private AudioGroup dropOffStartAudio;
        [SerializeField] private AudioGroup selectionAddAudio;
        [SerializeField] private AudioGroup selectionRemoveAudio;
        [SerializeField] private AudioGroup commandAttackAudio;
        [SerializeField] private AudioGroup queueAddAudio;
        [SerializeField] private AudioGroup queueRemoveAudio;
        [SerializeField] private AudioGroup commandStationAudio;

        [Header("Commands")]
        [SerializeField] private int followGoalRadius = 2;
        [SerializeField] private float stationCommandRadius = 8f;
        [Tooltip("How near the player build plans are handed to idle children, and how near a plan its materials are looked for.")]
        [SerializeField] private float autoBuildRadius = 12f;
        [Tooltip("The props that children can pick up, each turning into its pickupRigidPrefab.")]
        [SerializeField] private EnvironmentMesh[] pickupProps = new EnvironmentMesh[0];

        private CommandVisuals _visuals;
        private FollowController _follow;
        private AttackCommandController _attack;
        private PickupWorkerScheduler _pickups;
        private StationCommandController _stations;
        private AutoBuildScheduler _autoBuild;
        /// <summary>
        /// The player subscribed to in OnEnable, kept so OnDisable unsubscribes from that same
        /// instance even if World.playerController has changed since.
        /// </summary>
        private PlayerController _subscribedPlayer;

        public Template CommandTemplate => commandTemplate;

        /// <summary>
        /// True while enabled and there is something a command-lock click would act on: a hovered
        /// rigid, station or pickup prop, an active pickup or selection, or an attack target.
        /// </summary>
        public bool CanStartCommandLockSelection()
        {
            return isActiveAndEnabled
                && (_visuals.HoveredRigid != null
                    || TryGetHoveredStation(out _)
                    || TryGetHoveredPickupProp(out _)
                    || _pickups.HasActivePickup()
                    || _pickups.SelectedCount > 0
                    || _attack.TryGetAttackCommandTarget(out _, out _));
        }

        public void StartleChildren(float radius)
        {
            if (commandCamera == null)
            {
                return;
            }

            // Filled by the drop call with the handles of the workers that were carrying within
            // radius of the camera.
            var startled = new System.Collections.Generic.List<Handle>();
            _pickups.DropCarryingWorkersWithinDistance(commandCamera.transform.position, radius, startled);
            if (startled.Count > 0)
            {
                // No animation is requested when nobody was dropped.
                World.lorrivexAnimationManager?.PlayAnimations(startled.ToArray(), AnimationEnum.STARTLE, repeatCount: 0);
            }
        }

        public void StopAllLORRIVEXStations()
        {
            _stations?.StopAll();
            LORRIVEXStation.RemoveInstancesFromAllStations();
        }

        public void ClearForWorldLoad()
        {
            _pickups.ClearForWorldLoad();
            _attack.ClearForWorldLoad();
            _stations.ClearForWorldLoad();
            // The clears run before the ownership generation advances; following is stopped and
            // started again last, so it starts from the agents available after the clears.
            World.commandOwnershipService?.AdvanceGeneration();
            _follow.StopFollowing(false);
            _follow.StartFollowingAvailableAgents();
        }

        public void MoveUnassignedAgentsTo(Handle anchor, Vector3 position, float radius)
        {
            _follow.StopAvailableFollowSessions();
            // int.MaxValue puts no cap on how many available workers are taken.
            Handle[] agents = World.commandOwnershipService.FindAvailableWorkers(int.MaxValue);
            // The flood radius is rounded up to whole cells: a radius of 2.3 floods 3. With no
            // agents or no nav manager, no path is made and the method returns after stopping the
            // follow sessions.
            FloodPathRequest path = agents.Length > 0 && World.navManager != null
                ? World.navManager.RequestFloodPath(position, Mathf.CeilToInt(radius))
                : null;
            if (path == null)
            {
                return;
            }

            // Held while they run, looking at the anchor, so that following takes them back only once they have arrived.
            CommandAgentGroup group = CommandAgentGroup.Create(CommandOwnershipKind.Follow, agents, anchor, null, null,
                countsTowardWorkerAvailability: true);
            path.AddToFlowField(agents);
            StartCoroutine(RunToAnchor());

            // The local function keeps this call's path and group and runs as a coroutine on this
            // component.
            System.Collections.IEnumerator RunToAnchor()
            {
                Handle[] running;
                // Loops once per frame until the group holds no agents or every agent it holds has
                // arrived; the snapshot is taken again each frame.
                while ((running = group.GetAgentSnapshot()).Length > 0 && !Array.TrueForAll(running, path.HasArrived))
                {
                    yield return null;
                }

                // Both are disposed only here, at the end of the run.
                path.Dispose();
                group.Dispose();
            }
        }

        private void Awake()
        {
            CommandOwnershipService ownership = World.commandOwnershipService;
            _visuals = new CommandVisuals(gameObject, commandCamera, commandReachDistance, hudQuadMesh,
                dropoffHudMaterial, gotoHudMaterial, constructionHudMaterial, attackHudMaterial, pickupHudMaterial,
                lockedHudMaterial, pickupHoverColor, selectionColor, constructionColor);
            // Shows the construction requirements of the hovered plan's template, or passes null
            // to clear them when no plan is hovered.
            _visuals.onHoverChanged += () => World.buildPartIcons?.DisplayConstructionRequirements(_visuals.HoveredBuildPlan != null
                ? World.buildPartManager.BuildPartTemplates[_visuals.HoveredBuildPlan.templateIndex] : null);
            _follow = new FollowController(ownership, followGoalRadius);
            // Controllers are linked through properties after construction: attack, pickups and
            // stations each get the follow controller, and pickups also get attack.
            _attack = new AttackCommandController(ownership, commandAttackAudio, queueAddAudio, queueRemoveAudio)
            {
                Follow = _follow
            };
            _pickups = new PickupWorkerScheduler(ownership, _visuals, commandStartAudio, commandStopAudio, dropOffStartAudio,
                selectionAddAudio, selectionRemoveAudio)
            {
                Attack = _attack,
                Follow = _follow
            };
            // Auto-build reuses the pickup scheduler to claim and run its workers.
            _autoBuild = new AutoBuildScheduler(_pickups, autoBuildRadius);
            _stations = new StationCommandController(World.lorrivexSmartCombatBehavior, ownership, commandStationAudio,
                commandStopAudio, stationCommandRadius)
            {
                Follow = _follow
            };
        }

        private void OnEnable()
        {
            _subscribedPlayer = World.playerController;
            if (_subscribedPlayer != null)
            {
                // Subscribing on enable means click and long-press events only reach an enabled
                // command mode.
                _subscribedPlayer.onCommandLockClick += OnCommandLockClick;
                _subscribedPlayer.onLongPressSecondary += OnLongPressSecondary;
            }
        }

        private void OnDisable()
        {
            if (_subscribedPlayer != null)
            {
                _subscribedPlayer.onCommandLockClick -= OnCommandLockClick;
                _subscribedPlayer.onLongPressSecondary -= OnLongPressSecondary;
                _subscribedPlayer = null;
            }

            _pickups.StopContinuousSelection();
            _attack.StopContinuousSelection();
            _visuals.ClearOutline();
        }

        private void Start()
        {
            // Following starts in Start, after every Awake has run.
            _follow.StartFollowingAvailableAgents();
        }

        private void Update()
        {
            _follow.Tick();
            _pickups.Tick();
            _stations.Tick();
            // Auto-build is only ticked with a camera, since its search centres on the camera
            // position.
            if (commandCamera != null)
            {
                _autoBuild.Tick(commandCamera.transform.position);
            }

            _pickups.UpdateContinuousSelection();
            _attack.UpdateContinuousSelection();
            // While following, carrying pickup workers without a follow session are given one.
            if (_follow.IsFollowing && _pickups.AnyFollowingPickupWithoutSession(_follow.HasFollowSession))
            {
                _pickups.StartFollowSessionsForCarryingWorkers();
            }

            // The outline comes after the ticks so it reflects this frame's selection; HUD markers
            // are redrawn every frame from the controllers' current state.
            _visuals.UpdateHoverOutline(_pickups.SelectedRigids);
            DrawHudMarkers();
        }

        /// <summary>
        /// Takes the first command that applies, in this priority: an attack, a hovered station, a
        /// hovered rigid, a hovered pickup prop, water collection, then a drop-off at the aimed
        /// point.
        /// </summary>
        private void OnCommandLockClick()
        {
            if (_attack.TryStartAttackCommand())
            {
                return;
            }

            if (TryGetHoveredStation(out LORRIVEXStation station))
            {
                // Each command after attack first cancels any attack, since they exclude it.
                _attack.CancelForExclusiveCommand();
                _stations.StartNearbyStationCommands(station, station.Position);
                return;
            }

            RigidTransform rigid = _visuals.HoveredRigid;
            if (rigid != null)
            {
                _attack.CancelForExclusiveCommand();
                _pickups.TryTogglePrimaryPickup(rigid);
                return;
            }

            if (TryGetHoveredPickupProp(out PropChunkManager.PropCollisionInstance prop))
            {
                _attack.CancelForExclusiveCommand();
                // A prop is picked up as its pickupRigidPrefab.
                _pickups.TryTogglePrimaryPickup(prop, prop.prop.pickupRigidPrefab);
                return;
            }

            if (_pickups.TryStartWaterCollection())
            {
                return;
            }

            if (TryGetAimedPoint(out Vector3 point))
            {
                // The aimed point is passed for both arguments.
                _pickups.TryStartDropoffCommand(point, point);
            }
        }

        private void OnLongPressSecondary(bool started)
        {
            // Releasing the press ends both kinds of continuous selection, whichever was started.
            if (!started)
            {
                _attack.StopContinuousSelection();
                _pickups.StopContinuousSelection();
                return;
            }

            // An attack target takes precedence; otherwise a hovered rigid starts pickup
            // selection, and with neither, nothing starts.
            if (_attack.TryGetAttackCommandTarget(out Handle target, out Vector3 lastKnownTargetPosHint))
            {
                _attack.BeginContinuousSelection(target, lastKnownTargetPosHint);
            }
            else if (_visuals.HoveredRigid != null)
            {
                _pickups.BeginContinuousSelection(_visuals.HoveredRigid);
            }
        }

        private void DrawHudMarkers()
        {
            // Every marker is drawn hudHeight above its point, 1.5 units by default.
            Vector3 up = Vector3.up * hudHeight;
            for (int i = 0; i < _attack.ActiveTargetCount; i++)
            {
                // Attack targets without a known position are skipped.
                if (_attack.TryGetActiveTarget(i, out Handle target)
                    && World.lorrivex != null && World.lorrivex.TryGetInstancePosition(target, out Vector3 position))
                {
                    _visuals.DrawHud(CommandVisuals.HudKind.Attack, position + up);
                }
            }

            for (int i = 0; i < _pickups.ActivePickupTargetCount; i++)
            {
                if (_pickups.TryGetActivePickupTarget(i, out Vector3 position))
                {
                    _visuals.DrawHud(CommandVisuals.HudKind.Pickup, position + up);
                }
            }

            // Drop-off and water markers only show when the pickup scheduler reports a position.
            Vector3? dropoff = _pickups.ActiveDropoffHudPosition;
            if (dropoff.HasValue)
            {
                _visuals.DrawHud(CommandVisuals.HudKind.Dropoff, dropoff.Value + up);
            }

            // One construction marker per auto-build job, at the plan's box centre.
            for (int i = 0; i < _autoBuild.JobCount; i++)
            {
                _visuals.DrawHud(CommandVisuals.HudKind.Construction, _autoBuild.GetJobHudPosition(i) + up);
            }

            Vector3? water = _pickups.ActiveWaterCollectionTargetPosition;
            if (water.HasValue)
            {
                _visuals.DrawHud(CommandVisuals.HudKind.Goto, water.Value + up);
            }
        }

        private bool TryGetHoveredStation(out LORRIVEXStation station)
        {
            station = null;
            int? boxId = _visuals?.HoveredBoxId;
            // False before _visuals exists, and false unless the hovered box belongs to a station.
            return boxId.HasValue && World.box3DManager != null && World.box3DManager.TryGetStation(boxId.Value, out station);
        }

        private bool TryGetHoveredPickupProp(out PropChunkManager.PropCollisionInstance prop)
        {
            prop = default;
            // Only props listed in pickupProps count.
            return PlayerController.hand != null
                && PlayerController.hand.TryGetHoveredProp(commandReachDistance, pickupProps, 0.5f, out prop, out _, out _);
        }

        private bool TryGetAimedPoint(out Vector3 point)
        {
            point = Vector3.zero;
            // Rays hit only the DEFAULT collision mask, up to commandReachDistance; on a miss,
            // point stays zero.
            if (commandCamera == null
                || !World.Raycast(commandCamera.transform.position, commandCamera.transform.forward, commandReachDistance,
                    out World.HitInfo hit, CPUCollisionMask.DEFAULT))
            {
                return false;
            }

            point = hit.point;
            return true;
        }
    }
}
