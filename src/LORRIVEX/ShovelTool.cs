/*
 * Lets the player lower (primary) or raise (secondary) one heightfield corner per click: the
 * corner nearest the terrain point under the mouse ray or the hand's last hit, while a grid helper
 * previews that corner. Each LateUpdate moves the grid to the targeted cell and colours the corner
 * red when a cached prop-collision result shows one of collisionMeshes standing on it. A click
 * stores its target in the pending fields and asks the prop chunk manager for collision instances
 * in the surrounding 3x3 cells. The callback then checks those instances, writes the new raw
 * height, marks effects pixels, plays audio and spins the crosshair. At most one action query and
 * one preview query are outstanding, and clicks are ignored while either is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LORRIVEX;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LORRIVEX {
/// <summary>
/// Runs this script's Unity callbacks before scripts at the default order of zero.
/// </summary>
[DefaultExecutionOrder(-100)]
public class ShovelTool : Tool {
    public override ToolEnum toolEnum => ToolEnum.SHOVEL;
    /// <summary>
    /// Performs a full raycast each time it is read.
    /// </summary>
    public override bool HasTarget => TryGetTargetTerrainCell(out _, out _, out _);

    /// <summary>
    /// Stored as ints in actionCornerStates; the only states written are Stay, the matching Dig or
    /// Dump, and BlockedByTree.
    /// </summary>
    private enum CornerModificationState {
        Stay,
        Dig,
        Dump,
        BlockedByTree,
    }

    [Header("References")]
    [SerializeField] private Camera camera;
    [SerializeField] private GridHelper gridHelper;

    [Header("Shovel")]
    [SerializeField] private float maxShovelRadius = 2f;
    /// <summary>
    /// Props whose instances can block a corner; also passed as the filter for collision queries,
    /// and an empty array turns preview queries off.
    /// </summary>
    [SerializeField] private EnvironmentMesh[] collisionMeshes = Array.Empty<EnvironmentMesh>();

    [Header("Audio")]
    [SerializeField] private AudioGroup digStartAudioGroup;
    [SerializeField] private AudioGroup digDumpAudioGroup;

    [Header("Preview Colors")]
    [SerializeField] private Color blockedColor = new Color(1f, 0f, 0f, 0.7f);
    [SerializeField] private Color defaultColor = new Color(0f, 1f, 0f, 0.7f);

    [Header("Crosshair Animation")]
    [SerializeField] private float digAnimStartRot = 0f;
    [SerializeField] private float digAnimEndRot = -30f;
    [SerializeField] private float digAnimDuration = 0.2f;
    [SerializeField] private float dumpAnimStartRot = 0f;
    [SerializeField] private float dumpAnimEndRot = -30f;
    [SerializeField] private float dumpAnimDuration = 0.2f;

    /// <summary>
    /// Set while an action query is outstanding; UseToolPrimary and UseToolSecondary refuse new
    /// actions until OnCollisionInstancesReady clears it.
    /// </summary>
    private bool operationPending;
    /// <summary>
    /// The pending fields snapshot the target when a click is queued, because the collision
    /// callback that uses them may arrive on a later frame.
    /// </summary>
    private int pendingCellX;
    private int pendingCellZ;
    private int pendingClosestCornerIndex;
    private Vector3 pendingActionPos;
    private int pendingDelta;
    /// <summary>
    /// Which cell the outstanding preview query was started for, so its result is cached under that
    /// cell even if the target has moved on.
    /// </summary>
    private bool previewCollisionQueryPending;
    private int previewCollisionQueryCellX;
    private int previewCollisionQueryCellZ;
    private Coroutine crosshairAnimationCoroutine;
    private bool handPrimaryActive;
    /// <summary>
    /// True only when a secondary press went to the hand, so the matching release is forwarded
    /// there too.
    /// </summary>
    private bool handSecondaryActive;
    /// <summary>
    /// Dumping fires on release, and only when the press itself landed on terrain.
    /// </summary>
    private bool secondaryPressOnTerrain;
    /// <summary>
    /// Reused buffer of packed cell ids for both action and preview queries.
    /// </summary>
    private readonly List<uint> queryCells = new List<uint>(16);
    /// <summary>
    /// Scratch arrays with one slot per entry of cornerOffsets, refilled on every action.
    /// </summary>
    private readonly byte[] actionCurrentHeights = new byte[cornerOffsets.Length];
    private readonly int[] actionCornerStates = new int[cornerOffsets.Length];

    /// <summary>
    /// int.MinValue means nothing is cached, so no targeted cell matches until a preview result
    /// arrives.
    /// </summary>
    private int latestPreviewCellX = int.MinValue;
    private int latestPreviewCellZ = int.MinValue;
    /// <summary>
    /// Instances from the last completed preview query, valid only for latestPreviewCellX/Z.
    /// </summary>
    private PropChunkManager.PropCollisionInstance[] latestPreviewInstances = Array.Empty<PropChunkManager.PropCollisionInstance>();

    private void OnEnable() {
        PlayerController.hand?.SetToolCrosshair(CrosshairStyle.SHOVEL);
        if (gridHelper != null) {
            gridHelper.SetVisible(true);
            gridHelper.SetEnableHeightLines(true);
        }
    }

    /// <summary>
    /// Resetting every flag lets queries start again after re-enabling; callbacks that arrive while
    /// disabled drop their results through their isActiveAndEnabled checks.
    /// </summary>
    private void OnDisable() {
        if (gridHelper != null) {
            gridHelper.SetVisible(false);
        }
        if (crosshairAnimationCoroutine != null) {
            StopCoroutine(crosshairAnimationCoroutine);
            crosshairAnimationCoroutine = null;
        }
        handPrimaryActive = false;
        handSecondaryActive = false;
        secondaryPressOnTerrain = false;
        operationPending = false;
        previewCollisionQueryPending = false;
        latestPreviewInstances = Array.Empty<PropChunkManager.PropCollisionInstance>();
        latestPreviewCellX = int.MinValue;
        latestPreviewCellZ = int.MinValue;
        // Setting the style without a rotation returns the crosshair to its neutral angle if an
        // animation was stopped midway.
        PlayerController.hand?.SetToolCrosshair(CrosshairStyle.SHOVEL);
    }

    /// <summary>
    /// With no terrain target the grid is hidden; otherwise it is placed on the cell and the
    /// nearest corner is marked each frame.
    /// </summary>
    private void LateUpdate() {
        if (!TryGetTargetTerrainCell(out int cellX, out int cellZ, out Vector3 actionPos)) {
            ApplyNeutralGridPreview(false);
            return;
        }

        if (gridHelper == null) {
            return;
        }

        Heightfield heightfield = World.heightfield;
        if (heightfield == null) {
            ApplyNeutralGridPreview(false);
            return;
        }

        int closestCornerIndex = GetClosestCornerIndex(cellX, cellZ, actionPos);
        // The grid sits at the cell's integer origin at height 0; the marked corner position
        // carries the terrain height.
        gridHelper.transform.position = new Vector3(cellX, 0f, cellZ);
        gridHelper.SetVisible(true);
        gridHelper.SetTargetCornerPos(GetCornerWorldPosition(heightfield, cellX, cellZ, closestCornerIndex));
        GenerateCornerModificationState(heightfield, cellX, cellZ, closestCornerIndex, out Color cornerColor);
        gridHelper.SetCornerColor(cornerColor);
    }

    /// <summary>
    /// Both callers pass false, which hides the grid and clears the corner marker and colour.
    /// </summary>
    private void ApplyNeutralGridPreview(bool visible) {
        if (gridHelper == null) {
            return;
        }

        gridHelper.SetCornerColor(Color.clear);
        gridHelper.SetTargetCornerPos(Vector3.zero);
        gridHelper.SetVisible(visible);
    }

    /// <summary>
    /// Digging happens on press; a press away from terrain goes to the hand instead, and a release
    /// is forwarded only if the hand received the press.
    /// </summary>
    public override void UseToolPrimary(bool started) {
        HandService hand = PlayerController.hand;

        if (!started) {
            if (handPrimaryActive && hand != null) {
                hand.UseHandPrimary(false);
            }
            handPrimaryActive = false;
            return;
        }

        if (!TryGetTargetTerrainCell(out int cellX, out int cellZ, out Vector3 actionPos)) {
            handPrimaryActive = hand != null;
            if (hand != null) {
                hand.UseHandPrimary(true);
            }
            return;
        }

        // A busy tool drops the click rather than overwrite the pending fields another query is
        // still relying on.
        if (operationPending || previewCollisionQueryPending) {
            return;
        }
        TryQueueShovelAction(-1);
    }

    public override void UseToolSecondary(bool started) {
        if (started) {
            HandService hand = PlayerController.hand;
            // On press, a non-terrain target goes to the hand; a terrain target only sets the
            // flag, and the action waits for the release.
            if (!TryGetTargetTerrainCell(out int cellX, out int cellZ, out Vector3 actionPos)) {
                handSecondaryActive = hand != null;
                if (hand != null) {
                    hand.UseHandSecondary(true);
                }
                return;
            }
            secondaryPressOnTerrain = true;
            return;
        } else {
            if (handSecondaryActive) {
                PlayerController.hand?.UseHandSecondary(false);
                handSecondaryActive = false;
                return;
            }
        }

        // Reached only on release; the target is raycast again inside TryQueueShovelAction, so the
        // dump lands on the cell under the cursor at release time.
        if (!secondaryPressOnTerrain) {
            return;
        }
        secondaryPressOnTerrain = false;

        // The press flag is already cleared here, so a release dropped while busy is not retried.
        if (operationPending || previewCollisionQueryPending) {
            return;
        }

        TryQueueShovelAction(1);
    }

    /// <summary>
    /// delta is -1 for digging and +1 for dumping; it is added to the raw byte height of the chosen
    /// corner once the collision result arrives.
    /// </summary>
    private void TryQueueShovelAction(int delta) {
        if (!TryGetTargetTerrainCell(out int cellX, out int cellZ, out Vector3 actionPos)) {
            return;
        }

        if (World.heightfield == null) {
            return;
        }

        pendingCellX = cellX;
        pendingCellZ = cellZ;
        pendingClosestCornerIndex = GetClosestCornerIndex(cellX, cellZ, actionPos);
        pendingActionPos = actionPos;
        pendingDelta = delta;
        operationPending = true;

        queryCells.Clear();
        BuildQueryCells(cellX, cellZ, queryCells);

        PropChunkManager propChunkManager = World.propChunkManager;
        if (propChunkManager != null) {
            // The callback may run later; operationPending keeps further clicks out until it does.
            propChunkManager.GetPropCollisionInstances(queryCells, collisionMeshes, OnCollisionInstancesReady);
        } else {
            // Without a prop manager the action runs at once with no instances, so nothing can
            // block it.
            OnCollisionInstancesReady(Array.Empty<PropChunkManager.PropCollisionInstance>());
        }
    }

    /// <summary>
    /// A tree blocks corners in its own root cell and the next one up on each axis, so a cell's
    /// corners (cellX..cellX+1) can be blocked by trees rooted in cellX-1..cellX+1; for cell (5,7)
    /// this queries x 4..6 and z 6..8, nine ids.
    /// </summary>
    private static void BuildQueryCells(int cellX, int cellZ, List<uint> result) {
        BuildQueryCells(cellX - 1, cellX + 1, cellZ - 1, cellZ + 1, result);
    }

    /// <summary>
    /// Clears the list, then adds packed ids row by row with z as the outer loop; bounds are
    /// inclusive.
    /// </summary>
    private static void BuildQueryCells(int minCellX, int maxCellX, int minCellZ, int maxCellZ, List<uint> result) {
        result.Clear();
        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++) {
            for (int cellX = minCellX; cellX <= maxCellX; cellX++) {
                result.Add(Cell.Pack(new Vector3Int(cellX, 0, cellZ)));
            }
        }
    }

    /// <summary>
    /// With the cursor locked or no mouse, it uses the hand's last world hit within
    /// maxShovelRadius; otherwise it casts a ray from the mouse through the camera up to
    /// maxShovelRadius. A missing camera means no target in both cases.
    /// </summary>
    private bool TryGetTargetTerrainCell(out int cellX, out int cellZ, out Vector3 actionPos) {
        cellX = 0;
        cellZ = 0;
        actionPos = Vector3.zero;

        Camera cam = camera;
        if (cam == null) {
            return false;
        }

        if (Cursor.lockState == CursorLockMode.Locked || Mouse.current == null) {
            HandService hand = PlayerController.hand;
            if (hand == null || !hand.TryGetLastWorldHit(maxShovelRadius, out World.HitInfo handHit)) {
                return false;
            }

            return TryGetTerrainCell(handHit, out cellX, out cellZ, out actionPos);
        }

        Vector2 mouseScreenPos = Mouse.current.position.ReadValue();
        Ray ray = cam.ScreenPointToRay(new Vector3(mouseScreenPos.x, mouseScreenPos.y, 0f));

        if (!World.Raycast(ray.origin, ray.direction, maxShovelRadius, out World.HitInfo hit, CPUCollisionMask.DEFAULT)) {
            return false;
        }

        return TryGetTerrainCell(hit, out cellX, out cellZ, out actionPos);
    }

    /// <summary>
    /// A hit counts as terrain only if it carries no block, rigid or box id and no interactivity
    /// data; the cell is floored, so point (3.7, y, -0.2) gives cell (3, -1).
    /// </summary>
    private bool TryGetTerrainCell(World.HitInfo hit, out int cellX, out int cellZ, out Vector3 actionPos) {
        cellX = 0;
        cellZ = 0;
        actionPos = Vector3.zero;

        if (hit.blockId.HasValue || hit.rigidId.HasValue || hit.boxId.HasValue || hit.interactivityData != null) {
            return false;
        }

        cellX = Mathf.FloorToInt(hit.point.x);
        cellZ = Mathf.FloorToInt(hit.point.z);
        actionPos = hit.point;
        return true;
    }

    private void OnCollisionInstancesReady(PropChunkManager.PropCollisionInstance[] instances) {
        // Cleared before the checks, so even a discarded result frees the tool for the next click.
        operationPending = false;

        if (!isActiveAndEnabled || World.isShuttingDown) {
            return;
        }

        // The dig sound is chosen for negative deltas and the dump sound otherwise.
        AudioGroup audioGroup = pendingDelta < 0 ? digStartAudioGroup : digDumpAudioGroup;
        TryApplyShovelAction(pendingDelta, pendingCellX, pendingCellZ, pendingClosestCornerIndex, instances, audioGroup);
    }

    /// <summary>
    /// An instance counts only if its prop is in collisionMeshes and its collision height is
    /// positive; a tree rooted at (10.4, 3.9) lies in cell (10,3) and blocks corners (10,3),
    /// (11,3), (10,4) and (11,4).
    /// </summary>
    private bool IsCornerBlockedByTree(PropChunkManager.PropCollisionInstance[] instances, int cornerX, int cornerZ) {
        if (instances == null || instances.Length == 0 || collisionMeshes == null) {
            return false;
        }

        for (int i = 0; i < instances.Length; i++) {
            PropChunkManager.PropCollisionInstance instance = instances[i];
            EnvironmentMesh mesh = instance.prop;
            if (Array.IndexOf(collisionMeshes, mesh) < 0 || mesh == null || instance.collisionHeight <= 0f) {
                continue;
            }

            int treeCellX = Mathf.FloorToInt(instance.rootPos.x);
            int treeCellZ = Mathf.FloorToInt(instance.rootPos.z);
            if (cornerX < treeCellX || cornerX > treeCellX + 1 || cornerZ < treeCellZ || cornerZ > treeCellZ + 1) {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// A cell is blocked when any of its four corners is.
    /// </summary>
    private bool IsCellBlockedByTree(PropChunkManager.PropCollisionInstance[] instances, int cellX, int cellZ) {
        for (int cornerIndex = 0; cornerIndex < cornerOffsets.Length; cornerIndex++) {
            int cornerX = cellX + cornerOffsets[cornerIndex].x;
            int cornerZ = cellZ + cornerOffsets[cornerIndex].y;
            if (IsCornerBlockedByTree(instances, cornerX, cornerZ)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Corners outside -2048..2047 on either axis are never read or written.
    /// </summary>
    private static bool IsValidHeightPoint(int x, int z) {
        return x >= -2048 && x <= 2047 && z >= -2048 && z <= 2047;
    }

    /// <summary>
    /// Compares squared distances from the clamped local point (u, v) to each corner, and ties keep
    /// the lower index; point (5.8, y, 7.3) in cell (5,7) gives u 0.8, v 0.3, distances 0.73, 0.13,
    /// 0.53, 1.13, so index 1, corner (6,7).
    /// </summary>
    private static int GetClosestCornerIndex(int cellX, int cellZ, Vector3 point) {
        float u = Mathf.Clamp01(point.x - cellX);
        float v = Mathf.Clamp01(point.z - cellZ);

        float dist00 = u * u + v * v;
        float dist10 = (1f - u) * (1f - u) + v * v;
        float dist11 = (1f - u) * (1f - u) + (1f - v) * (1f - v);
        float dist01 = u * u + (1f - v) * (1f - v);

        int closestCornerIndex = 0;
        float minDist = dist00;

        if (dist10 < minDist) {
            closestCornerIndex = 1;
            minDist = dist10;
        }
        if (dist11 < minDist) {
            closestCornerIndex = 2;
            minDist = dist11;
        }
        if (dist01 < minDist) {
            closestCornerIndex = 3;
        }

        return closestCornerIndex;
    }

    /// <summary>
    /// An index outside cornerOffsets falls back to the cell origin at height 0.
    /// </summary>
    private static Vector3 GetCornerWorldPosition(Heightfield heightfield, int cellX, int cellZ, int cornerIndex) {
        if (heightfield == null || cornerIndex < 0 || cornerIndex >= cornerOffsets.Length) {
            return new Vector3(cellX, 0f, cellZ);
        }

        int actualCornerX = cellX + cornerOffsets[cornerIndex].x;
        int actualCornerZ = cellZ + cornerOffsets[cornerIndex].y;
        float height = heightfield.GetScaledHeight(actualCornerX, actualCornerZ);
        return new Vector3(actualCornerX, height, actualCornerZ);
    }

    /// <summary>
    /// Only the colour comes out of this; it also starts a preview query when no action is pending,
    /// and until a result for this exact cell is cached the corner stays defaultColor.
    /// </summary>
    private void GenerateCornerModificationState(Heightfield heightfield, int cellX, int cellZ, int closestCornerIndex, out Color cornerColor) {
        cornerColor = defaultColor;

        if (!operationPending) {
            TryRequestPreviewCollisionInstances(heightfield, cellX, cellZ);
        }

        bool blockedClosestCorner = false;

        if (closestCornerIndex >= 0 && closestCornerIndex < cornerOffsets.Length) {
            int closestCornerX = cellX + cornerOffsets[closestCornerIndex].x;
            int closestCornerZ = cellZ + cornerOffsets[closestCornerIndex].y;
            if (IsValidHeightPoint(closestCornerX, closestCornerZ)
                && TryGetPreviewInstancesForCell(cellX, cellZ, out PropChunkManager.PropCollisionInstance[] previewInstances)) {
                blockedClosestCorner = IsCornerBlockedByTree(previewInstances, closestCornerX, closestCornerZ);
            }
        }

        if (blockedClosestCorner) {
            cornerColor = blockedColor;
        }
    }

    /// <summary>
    /// A new query starts only when none is in flight, meshes are configured and the cache is for a
    /// different cell, so in practice once per change of targeted cell.
    /// </summary>
    private void TryRequestPreviewCollisionInstances(Heightfield heightfield, int cellX, int cellZ) {
        if (previewCollisionQueryPending) {
            return;
        }

        if (collisionMeshes == null || collisionMeshes.Length == 0) {
            return;
        }

        if (latestPreviewCellX == cellX && latestPreviewCellZ == cellZ) {
            return;
        }

        previewCollisionQueryPending = true;
        previewCollisionQueryCellX = cellX;
        previewCollisionQueryCellZ = cellZ;

        BuildQueryCells(cellX, cellZ, queryCells);

        PropChunkManager propChunkManager = World.propChunkManager;
        if (propChunkManager != null) {
            propChunkManager.GetPropCollisionInstances(queryCells, collisionMeshes, OnPreviewCollisionInstancesReady);
        } else {
            // Without a prop manager it completes immediately, caching an empty result for this
            // cell.
            OnPreviewCollisionInstancesReady(Array.Empty<PropChunkManager.PropCollisionInstance>());
        }
    }

    private void OnPreviewCollisionInstancesReady(PropChunkManager.PropCollisionInstance[] instances) {
        previewCollisionQueryPending = false;

        if (!isActiveAndEnabled || World.isShuttingDown) {
            return;
        }

        latestPreviewCellX = previewCollisionQueryCellX;
        latestPreviewCellZ = previewCollisionQueryCellZ;
        latestPreviewInstances = instances ?? Array.Empty<PropChunkManager.PropCollisionInstance>();
    }

    private bool TryGetPreviewInstancesForCell(int cellX, int cellZ, out PropChunkManager.PropCollisionInstance[] instances) {
        if (latestPreviewCellX == cellX && latestPreviewCellZ == cellZ) {
            instances = latestPreviewInstances;
            return true;
        }

        instances = null;
        return false;
    }

    /// <summary>
    /// Only the closest corner can become Dig, Dump or BlockedByTree; the others stay Stay, and
    /// currentHeights is written only for that corner once it is known to be unblocked.
    /// </summary>
    private void EvaluateCornerModificationStates(
        Heightfield heightfield,
        int cellX,
        int cellZ,
        int delta,
        int closestCornerIndex,
        PropChunkManager.PropCollisionInstance[] instances,
        byte[] currentHeights,
        int[] cornerStates) {
        int modifyState = delta < 0 ? (int)CornerModificationState.Dig : (int)CornerModificationState.Dump;

        for (int cornerIndex = 0; cornerIndex < cornerOffsets.Length; cornerIndex++) {
            cornerStates[cornerIndex] = (int)CornerModificationState.Stay;
        }

        if (closestCornerIndex < 0 || closestCornerIndex >= cornerOffsets.Length) {
            return;
        }

        int cornerX = cellX + cornerOffsets[closestCornerIndex].x;
        int cornerZ = cellZ + cornerOffsets[closestCornerIndex].y;

        if (!IsValidHeightPoint(cornerX, cornerZ)) {
            return;
        }

        if (IsCornerBlockedByTree(instances, cornerX, cornerZ)) {
            cornerStates[closestCornerIndex] = (int)CornerModificationState.BlockedByTree;
            return;
        }

        byte currentHeight = heightfield.GetRawHeight(cornerX, cornerZ);
        currentHeights[closestCornerIndex] = currentHeight;

        // Stops digging at raw 0 and dumping at 255; without this the byte cast in
        // TryModifyCellCorners would turn 0 - 1 into 255.
        if ((delta < 0 && currentHeight == 0) || (delta >= 0 && currentHeight == 255)) {
            return;
        }

        cornerStates[closestCornerIndex] = modifyState;
    }

    /// <summary>
    /// Applies delta to each corner left in the Dig or Dump state and reports whether any height
    /// changed, which gates effects, sound and animation.
    /// </summary>
    private bool TryModifyCellCorners(Heightfield heightfield, int cellX, int cellZ, int delta, int closestCornerIndex, PropChunkManager.PropCollisionInstance[] instances) {
        EvaluateCornerModificationStates(heightfield, cellX, cellZ, delta, closestCornerIndex, instances, actionCurrentHeights, actionCornerStates);
        int modifyState = delta < 0 ? (int)CornerModificationState.Dig : (int)CornerModificationState.Dump;
        bool anyCornerModified = false;

        for (int cornerIndex = 0; cornerIndex < cornerOffsets.Length; cornerIndex++) {
            if (actionCornerStates[cornerIndex] != modifyState) {
                continue;
            }

            int actualCornerX = cellX + cornerOffsets[cornerIndex].x;
            int actualCornerZ = cellZ + cornerOffsets[cornerIndex].y;
            // For example a dig on raw height 12 writes 11.
            byte newHeight = (byte)(actionCurrentHeights[cornerIndex] + delta);
            heightfield.SetRawHeight(actualCornerX, actualCornerZ, newHeight);
            anyCornerModified = true;
        }

        if (anyCornerModified) {
            MarkEffectsPixelsForModifiedCorners(heightfield, cellX, cellZ, actionCornerStates, modifyState, instances);
        }

        return anyCornerModified;
    }

    /// <summary>
    /// A corner is shared by the four cells cornerX-1..cornerX by cornerZ-1..cornerZ; corner (6,7)
    /// marks cells (5,6), (5,7), (6,6) and (6,7), skipping any with a blocked corner.
    /// </summary>
    private void MarkEffectsPixelsForCorner(Heightfield heightfield, int cornerX, int cornerZ, PropChunkManager.PropCollisionInstance[] instances) {
        for (int cellX = cornerX - 1; cellX <= cornerX; cellX++) {
            for (int cellZ = cornerZ - 1; cellZ <= cornerZ; cellZ++) {
                if (IsCellBlockedByTree(instances, cellX, cellZ)) {
                    continue;
                }

                heightfield.SetEffectsTexturePixel(cellX, cellZ, 1f, 1f);
            }
        }
    }

    private void MarkEffectsPixelsForModifiedCorners(Heightfield heightfield, int cellX, int cellZ, int[] cornerStates, int modifyState, PropChunkManager.PropCollisionInstance[] instances) {
        for (int cornerIndex = 0; cornerIndex < cornerOffsets.Length; cornerIndex++) {
            if (cornerStates[cornerIndex] != modifyState) {
                continue;
            }

            int actualCornerX = cellX + cornerOffsets[cornerIndex].x;
            int actualCornerZ = cellZ + cornerOffsets[cornerIndex].y;
            MarkEffectsPixelsForCorner(heightfield, actualCornerX, actualCornerZ, instances);
        }
    }

    /// <summary>
    /// Corners go round the cell from its origin, with y used as the z offset; this index order is
    /// the one GetClosestCornerIndex returns.
    /// </summary>
    private static readonly Vector2Int[] cornerOffsets = new Vector2Int[] {
        new Vector2Int(0, 0), // corner 0
        new Vector2Int(1, 0), // corner 1
        new Vector2Int(1, 1), // corner 2
        new Vector2Int(0, 1), // corner 3
    };

    /// <summary>
    /// Blocked or clamped actions change no height and so play neither sound nor animation; the
    /// sound plays at the stored hit point.
    /// </summary>
    private void TryApplyShovelAction(int delta, int cellX, int cellZ, int closestCornerIndex, PropChunkManager.PropCollisionInstance[] instances, AudioGroup audioGroup) {
        Heightfield heightfield = World.heightfield;
        if (heightfield == null) {
            return;
        }
        bool anyCornerModified = TryModifyCellCorners(heightfield, cellX, cellZ, delta, closestCornerIndex, instances);

        if (!anyCornerModified) {
            return;
        }

        PlayShovelCrosshairAnimation(isDig: delta < 0);

        if (audioGroup != null) {
            World.soundManager?.PlayAudioGroup(pendingActionPos, audioGroup);
        }
    }

    /// <summary>
    /// Restarts any running animation; a negative duration is treated as zero.
    /// </summary>
    private void PlayShovelCrosshairAnimation(bool isDig) {
        if (!isActiveAndEnabled) {
            return;
        }

        if (crosshairAnimationCoroutine != null) {
            StopCoroutine(crosshairAnimationCoroutine);
            crosshairAnimationCoroutine = null;
        }

        float startRotation = isDig ? digAnimStartRot : dumpAnimStartRot;
        float endRotation = isDig ? digAnimEndRot : dumpAnimEndRot;
        float duration = Mathf.Max(0f, isDig ? digAnimDuration : dumpAnimDuration);
        crosshairAnimationCoroutine = StartCoroutine(AnimateCrosshairRotation(startRotation, endRotation, duration));
    }

    private IEnumerator AnimateCrosshairRotation(float startRotation, float endRotation, float duration) {
        if (PlayerController.hand == null) {
            crosshairAnimationCoroutine = null;
            yield break;
        }

        // Zero duration skips the animation and just restores the neutral crosshair.
        if (duration <= 0f) {
            PlayerController.hand.SetToolCrosshair(CrosshairStyle.SHOVEL);
            crosshairAnimationCoroutine = null;
            yield break;
        }

        float elapsed = 0f;
        // Eases from start to end rotation over duration, starting at alpha 0, then resets to the
        // neutral crosshair; the last eased frame may stop short of endRotation.
        while (elapsed < duration) {
            float alpha = elapsed / duration;
            alpha = Tools.EaseOutQuad(alpha);
            float rotation = Mathf.Lerp(startRotation, endRotation, alpha);
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.SHOVEL, rotation);
            elapsed += Time.deltaTime;
            yield return null;
        }

        PlayerController.hand?.SetToolCrosshair(CrosshairStyle.SHOVEL);
        crosshairAnimationCoroutine = null;
    }
}
}
