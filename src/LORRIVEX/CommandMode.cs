using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The player's command service (<see cref="World.commandService"/>): commands the player's children to follow, attack,
    /// carry items and use stations. It owns the command controllers, ticks them each frame, and turns the player's
    /// command-lock click and long press, with what the player aims at, into their calls.
    /// </summary>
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
        private PlayerController _subscribedPlayer;

        /// <summary>The template of the player's children, the creatures this service commands.</summary>
        public Template CommandTemplate => commandTemplate;

        /// <summary>
        /// True when a secondary press should start a command-lock selection instead of using the tool: the player aims at
        /// something to command (a hostile creature, a commandable item or a station), or children hold an item or a
        /// selection that a click can send somewhere.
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

        /// <summary>
        /// Startles the commanded children after a close scare such as lightning; <paramref name="radius"/> is its reach
        /// around the player's view. The children carrying an item within it drop it and play the startle animation.
        /// </summary>
        public void StartleChildren(float radius)
        {
            if (commandCamera == null)
            {
                return;
            }

            var startled = new System.Collections.Generic.List<Handle>();
            _pickups.DropCarryingWorkersWithinDistance(commandCamera.transform.position, radius, startled);
            if (startled.Count > 0)
            {
                World.lorrivexAnimationManager?.PlayAnimations(startled.ToArray(), AnimationEnum.STARTLE, repeatCount: 0);
            }
        }

        /// <summary>Stops every command that sends children to stations and takes every child out of its station.</summary>
        public void StopAllLORRIVEXStations()
        {
            _stations?.StopAll();
            LORRIVEXStation.RemoveInstancesFromAllStations();
        }

        /// <summary>Drops every command and selection before a world load is applied; the children follow again after it.</summary>
        public void ClearForWorldLoad()
        {
            _pickups.ClearForWorldLoad();
            _attack.ClearForWorldLoad();
            _stations.ClearForWorldLoad();
            World.commandOwnershipService?.AdvanceGeneration();
            _follow.StopFollowing(false);
            _follow.StartFollowingAvailableAgents();
        }

        /// <summary>
        /// Moves the children that no command holds to within <paramref name="radius"/> of <paramref name="position"/>,
        /// the place of <paramref name="anchor"/>.
        /// </summary>
        public void MoveUnassignedAgentsTo(Handle anchor, Vector3 position, float radius)
        {
            _follow.StopAvailableFollowSessions();
            Handle[] agents = World.commandOwnershipService.FindAvailableWorkers(int.MaxValue);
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

            System.Collections.IEnumerator RunToAnchor()
            {
                Handle[] running;
                while ((running = group.GetAgentSnapshot()).Length > 0 && !Array.TrueForAll(running, path.HasArrived))
                {
                    yield return null;
                }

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
            _visuals.onHoverChanged += () => World.buildPartIcons?.DisplayConstructionRequirements(_visuals.HoveredBuildPlan != null
                ? World.buildPartManager.BuildPartTemplates[_visuals.HoveredBuildPlan.templateIndex] : null);
            _follow = new FollowController(ownership, followGoalRadius);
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
            _follow.StartFollowingAvailableAgents();
        }

        private void Update()
        {
            _follow.Tick();
            _pickups.Tick();
            _stations.Tick();
            if (commandCamera != null)
            {
                _autoBuild.Tick(commandCamera.transform.position);
            }

            _pickups.UpdateContinuousSelection();
            _attack.UpdateContinuousSelection();
            if (_follow.IsFollowing && _pickups.AnyFollowingPickupWithoutSession(_follow.HasFollowSession))
            {
                _pickups.StartFollowSessionsForCarryingWorkers();
            }

            _visuals.UpdateHoverOutline(_pickups.SelectedRigids);
            DrawHudMarkers();
        }

        /// <summary>
        /// A click with command lock: toggles the aimed hostile creature as an attack target, sends children to the aimed
        /// station, toggles the pickup of the aimed item or prop, fetches water at the aimed well, or else sends the carried
        /// items to the aimed spot.
        /// </summary>
        private void OnCommandLockClick()
        {
            if (_attack.TryStartAttackCommand())
            {
                return;
            }

            if (TryGetHoveredStation(out LORRIVEXStation station))
            {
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
                _pickups.TryTogglePrimaryPickup(prop, prop.prop.pickupRigidPrefab);
                return;
            }

            if (_pickups.TryStartWaterCollection())
            {
                return;
            }

            if (TryGetAimedPoint(out Vector3 point))
            {
                _pickups.TryStartDropoffCommand(point, point);
            }
        }

        /// <summary>A long press with command lock selects every hostile creature, or every item, that the aim sweeps over.</summary>
        private void OnLongPressSecondary(bool started)
        {
            if (!started)
            {
                _attack.StopContinuousSelection();
                _pickups.StopContinuousSelection();
                return;
            }

            if (_attack.TryGetAttackCommandTarget(out Handle target, out Vector3 lastKnownTargetPosHint))
            {
                _attack.BeginContinuousSelection(target, lastKnownTargetPosHint);
            }
            else if (_visuals.HoveredRigid != null)
            {
                _pickups.BeginContinuousSelection(_visuals.HoveredRigid);
            }
        }

        /// <summary>Draws the HUD marker over each attack target, each item being fetched, each plan being built, and each commanded spot.</summary>
        private void DrawHudMarkers()
        {
            Vector3 up = Vector3.up * hudHeight;
            for (int i = 0; i < _attack.ActiveTargetCount; i++)
            {
                if (_attack.TryGetActiveTarget(i, out Handle target) && TryGetInstancePosition(target, out Vector3 position))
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

            Vector3? dropoff = _pickups.ActiveDropoffHudPosition;
            if (dropoff.HasValue)
            {
                _visuals.DrawHud(CommandVisuals.HudKind.Dropoff, dropoff.Value + up);
            }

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
            return boxId.HasValue && World.box3DManager != null && World.box3DManager.TryGetStation(boxId.Value, out station);
        }

        /// <summary>The prop of a <see cref="pickupProps"/> kind that the hand aims at, within reach.</summary>
        private bool TryGetHoveredPickupProp(out PropChunkManager.PropCollisionInstance prop)
        {
            prop = default;
            return PlayerController.hand != null
                && PlayerController.hand.TryGetHoveredProp(commandReachDistance, pickupProps, 0.5f, out prop, out _, out _);
        }

        /// <summary>The point of the world the command camera aims at, within reach.</summary>
        private bool TryGetAimedPoint(out Vector3 point)
        {
            point = Vector3.zero;
            if (commandCamera == null
                || !World.Raycast(commandCamera.transform.position, commandCamera.transform.forward, commandReachDistance,
                    out World.HitInfo hit, CPUCollisionMask.DEFAULT))
            {
                return false;
            }

            point = hit.point;
            return true;
        }

        private static bool TryGetInstancePosition(Handle handle, out Vector3 position)
        {
            Matrix4x4? matrix = World.lorrivex != null ? World.lorrivex.GetInstanceMatrixImmediate(handle) : null;
            position = matrix.HasValue ? (Vector3)matrix.Value.GetColumn(3) : Vector3.zero;
            return matrix.HasValue;
        }
    }
}
