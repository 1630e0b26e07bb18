/*
 * Holds a scene-wide set of manager references plus the world raycast. On Awake, the first World
 * fills its static properties with one object of each manager type found in the loaded scenes,
 * inactive ones included, and creates a CommandOwnershipService. Any type that is not found stays
 * null, so callers check before use. When that same World is destroyed, it clears every reference
 * and marks shutdown. Raycast and RaycastAll merge a heightfield terrain hit with box3DManager
 * hits, turning each box hit's fraction of the cast segment into a distance along the ray.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A low execution order puts this Awake, which fills the statics, ahead of scripts with a
    /// later order, so their Awake can already read them.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public class World : MonoBehaviour
    {
        /// <summary>
        /// One merged result; the nullable ids stay null for terrain hits and for box hits whose
        /// entity is not of that kind.
        /// </summary>
        public struct HitInfo
        {
            public Vector3 point;
            public float distance;
            public int? blockId;
            public int? rigidId;
            public int? boxId;
            public CPUCollisionType? cpuCollisionType;
            public LogicData interactivityData;
        }

        public struct LORRIVEXInstanceRaycastCandidate
        {
            public Faction Faction;
        }

        public static World Instance { get; private set; }
        /// <summary>
        /// True once the app quits or the owning World is destroyed, and set back to false only
        /// when a World wakes.
        /// </summary>
        public static bool isShuttingDown { get; private set; }

        public static LORRIVEXManager lorrivex { get; private set; }
        public static Box3DManager box3DManager { get; private set; }
        public static BuildPartIcons buildPartIcons { get; private set; }
        public static BuildPartManager buildPartManager { get; private set; }
        public static BuildPlanManager buildPlanManager { get; private set; }
        public static CommandOwnershipService commandOwnershipService { get; private set; }
        public static CommandMode commandService { get; private set; }
        public static Crosshair crosshair { get; private set; }
        public static DayManager dayManager { get; private set; }
        public static FadeUI fadeUI { get; private set; }
        public static FakeLORRIVEXManager fakeLORRIVEXManager { get; private set; }
        public static Heightfield heightfield { get; private set; }
        public static HeightfieldMeshes heightfieldMeshes { get; private set; }
        public static LORRIVEXAnimationManager lorrivexAnimationManager { get; private set; }
        public static LORRIVEXCommandManager lorrivexCommandManager { get; private set; }
        public static LORRIVEXHungerBehavior lorrivexHungerBehavior { get; private set; }
        public static LORRIVEXSightBehavior lorrivexSightBehavior { get; private set; }
        public static LORRIVEXSmartCombatBehavior lorrivexSmartCombatBehavior { get; private set; }
        public static LORRIVEXStationManager lorrivexStationManager { get; private set; }
        public static LORRIVEXUtilities lorrivexUtilities { get; private set; }
        public static MapManager mapManager { get; private set; }
        public static Movie2DManager movie2DManager { get; private set; }
        public static Movie3DManager movie3DManager { get; private set; }
        public static NavManager navManager { get; private set; }
        public static PlayerController playerController { get; private set; }
        public static PromptUI promptUI { get; private set; }
        public static PropChunkManager propChunkManager { get; private set; }
        public static RigidTransformManager rigidTransformManager { get; private set; }
        public static Singleplayer singleplayer { get; private set; }
        public static SkyManager skyManager { get; private set; }
        public static SoundManager soundManager { get; private set; }
        public static LORRIVEXStateDisplayUI stateDisplayUI { get; private set; }
        public static TutorialManager tutorialManager { get; private set; }
        public static WaterManager waterManager { get; private set; }
        public static WaterWellLogicManager waterWellLogicManager { get; private set; }
        public static WorldSerializer worldSerializer { get; private set; }

        /// <summary>
        /// Buffer that box3DManager.RaycastAll fills on each RaycastAll call, reused across calls
        /// instead of a new list each time.
        /// </summary>
        private static readonly List<Box3DManager.Hit> _boxHits = new List<Box3DManager.Hit>();

        private void Awake()
        {
            // A second World logs an error and disables itself, leaving the statics pointing at
            // what the first one found.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[World] Only one World is supported.", this);
                enabled = false;
                return;
            }

            Instance = this;
            isShuttingDown = false;
            FillStatics();
        }

        private void OnApplicationQuit()
        {
            // OnApplicationQuit comes before objects are destroyed on quit, so the flag is already
            // true in their OnDestroy.
            isShuttingDown = true;
        }

        private void OnDestroy()
        {
            // A rejected duplicate being destroyed must not clear the statics the first World
            // filled.
            if (Instance != this)
            {
                return;
            }

            isShuttingDown = true;
            Instance = null;
            ClearStatics();
        }

        // direction is a unit vector: hit distances are fractions of maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out HitInfo hit, CPUCollisionMask mask)
        {
            // Terrain is tried first, and only when the mask includes DEFAULT; a box hit then
            // replaces it only if strictly closer.
            bool hasHit = TryRaycastTerrain(origin, direction, maxDistance, mask, out hit);
            // Box3DManager takes the whole segment, direction times maxDistance, and reports a
            // fraction of it: with maxDistance 50, fraction 0.2 is 10 units, which beats a terrain
            // hit at 12.
            if (box3DManager != null
                && box3DManager.TryRaycast(origin, direction * maxDistance, mask, out Box3DManager.Hit boxHit)
                && (!hasHit || boxHit.fraction * maxDistance < hit.distance))
            {
                hit = ToHitInfo(boxHit, maxDistance);
                hasHit = true;
            }

            return hasHit;
        }

        public static bool RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, out IReadOnlyList<HitInfo> hits)
        {
            // These three flags are always used, since RaycastAll, unlike Raycast, takes no mask.
            const CPUCollisionMask everything = CPUCollisionMask.DEFAULT | CPUCollisionMask.BUILD_PLAN | CPUCollisionMask.LORRIVEX_STATION;
            List<HitInfo> list = new List<HitInfo>();
            if (TryRaycastTerrain(origin, direction, maxDistance, everything, out HitInfo terrainHit))
            {
                list.Add(terrainHit);
            }

            if (box3DManager != null)
            {
                // Fills the shared _boxHits buffer; the converted copies in list stay intact when
                // a later call reuses it.
                box3DManager.RaycastAll(origin, direction * maxDistance, everything, _boxHits);
                foreach (Box3DManager.Hit boxHit in _boxHits)
                {
                    list.Add(ToHitInfo(boxHit, maxDistance));
                }
            }

            // Sorted nearest first; List.Sort is not stable, so hits at equal distance may come in
            // any order.
            list.Sort((a, b) => a.distance.CompareTo(b.distance));
            // A new list each call, handed out as read-only.
            hits = list;
            return list.Count > 0;
        }

        private static bool TryRaycastTerrain(Vector3 origin, Vector3 direction, float maxDistance, CPUCollisionMask mask, out HitInfo hit)
        {
            hit = default;
            // Terrain answers only masks that include DEFAULT, and a missing heightfield counts as
            // no hit.
            if ((mask & CPUCollisionMask.DEFAULT) == 0
                || heightfield == null
                || !heightfield.Raycast(origin, direction, maxDistance, out float distance))
            {
                return false;
            }

            // The heightfield distance scales direction itself, while box hits are fractions times
            // maxDistance; the two compare correctly only for a unit direction.
            hit.point = origin + direction * distance;
            hit.distance = distance;
            return true;
        }

        private static HitInfo ToHitInfo(Box3DManager.Hit boxHit, float maxDistance)
        {
            // boxId is always set; blockId and rigidId copy the same shapeId only when the entity
            // is a Block or a RigidTransform, and interactivityData is null unless the entity is a
            // LogicData.
            return new HitInfo
            {
                point = boxHit.point,
                distance = boxHit.fraction * maxDistance,
                blockId = boxHit.entity is Block ? boxHit.shapeId : (int?)null,
                boxId = boxHit.shapeId,
                rigidId = boxHit.entity is RigidTransform ? boxHit.shapeId : (int?)null,
                cpuCollisionType = boxHit.type,
                interactivityData = boxHit.entity as LogicData
            };
        }

        private static void FillStatics()
        {
            lorrivex = Find<LORRIVEXManager>();
            box3DManager = Find<Box3DManager>();
            buildPartIcons = Find<BuildPartIcons>();
            buildPartManager = Find<BuildPartManager>();
            buildPlanManager = Find<BuildPlanManager>();
            // The only entry created rather than found, so each World that wakes gets a fresh one.
            commandOwnershipService = new CommandOwnershipService();
            commandService = Find<CommandMode>();
            crosshair = Find<Crosshair>();
            dayManager = Find<DayManager>();
            fadeUI = Find<FadeUI>();
            fakeLORRIVEXManager = Find<FakeLORRIVEXManager>();
            heightfield = Find<Heightfield>();
            heightfieldMeshes = Find<HeightfieldMeshes>();
            lorrivexAnimationManager = Find<LORRIVEXAnimationManager>();
            lorrivexCommandManager = Find<LORRIVEXCommandManager>();
            lorrivexHungerBehavior = Find<LORRIVEXHungerBehavior>();
            lorrivexSightBehavior = Find<LORRIVEXSightBehavior>();
            lorrivexSmartCombatBehavior = Find<LORRIVEXSmartCombatBehavior>();
            lorrivexStationManager = Find<LORRIVEXStationManager>();
            lorrivexUtilities = Find<LORRIVEXUtilities>();
            mapManager = Find<MapManager>();
            movie2DManager = Find<Movie2DManager>();
            movie3DManager = Find<Movie3DManager>();
            navManager = Find<NavManager>();
            playerController = Find<PlayerController>();
            promptUI = Find<PromptUI>();
            propChunkManager = Find<PropChunkManager>();
            rigidTransformManager = Find<RigidTransformManager>();
            singleplayer = Find<Singleplayer>();
            skyManager = Find<SkyManager>();
            soundManager = Find<SoundManager>();
            stateDisplayUI = Find<LORRIVEXStateDisplayUI>();
            tutorialManager = Find<TutorialManager>();
            waterManager = Find<WaterManager>();
            waterWellLogicManager = Find<WaterWellLogicManager>();
            worldSerializer = Find<WorldSerializer>();
        }

        private static void ClearStatics()
        {
            // Mirrors FillStatics one for one: a property added there must also be nulled here.
            lorrivex = null;
            box3DManager = null;
            buildPartIcons = null;
            buildPartManager = null;
            buildPlanManager = null;
            commandOwnershipService = null;
            commandService = null;
            crosshair = null;
            dayManager = null;
            fadeUI = null;
            fakeLORRIVEXManager = null;
            heightfield = null;
            heightfieldMeshes = null;
            lorrivexAnimationManager = null;
            lorrivexCommandManager = null;
            lorrivexHungerBehavior = null;
            lorrivexSightBehavior = null;
            lorrivexSmartCombatBehavior = null;
            lorrivexStationManager = null;
            lorrivexUtilities = null;
            mapManager = null;
            movie2DManager = null;
            movie3DManager = null;
            navManager = null;
            playerController = null;
            promptUI = null;
            propChunkManager = null;
            rigidTransformManager = null;
            singleplayer = null;
            skyManager = null;
            soundManager = null;
            stateDisplayUI = null;
            tutorialManager = null;
            waterManager = null;
            waterWellLogicManager = null;
            worldSerializer = null;
        }

        private static T Find<T>() where T : UnityEngine.Object
        {
            // Searches inactive objects too and returns one match, or null when none exists.
            return FindFirstObjectByType<T>(FindObjectsInactive.Include);
        }
    }
}
