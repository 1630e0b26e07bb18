/*
 * Sets up a single-player session. Once any world load finishes, it copies optional height and
 * effects textures into the heightfield and seeds Unity's random generator. It then spawns and
 * possesses a player at a random walkable spot near the main camera, and afterwards spawns an
 * initial batch of children from the spawn template. GrowChildren later adds more children in
 * proportion to the current count, optionally waiting on a counter animation first. RunOvernight
 * picks a hunger timing from the day number and raises hunger. Every spawn position comes from one
 * downward column scan checked against the nav manager.
 */
using System.Collections;
using System.Collections.Generic;
using LORRIVEX;
using UnityEngine;

public class Singleplayer : MonoBehaviour, IRunOvernight {
    [SerializeField] int seed = 1;
    [SerializeField] Template spawnTemplate;
    [SerializeField] Template playerTemplate;
    [SerializeField] int childCountStart = 1;
    [SerializeField] float childGrowthMult = 0.3f;
    [SerializeField] int radius = 50;
    [SerializeField] NavManager navManager;
    [SerializeField] Heightfield heightfield;
    [SerializeField] ChildGrowthAnimation childGrowthAnimationPrefab;
    [SerializeField] Transform childGrowthUIParent;
    [SerializeField] private LightManager lightManager;
    [SerializeField] private Texture2D heightfieldTexture;
    [SerializeField] private Texture2D effectsTexture;

    /// <summary>
    /// Polls once per frame while a world load runs; with no world serializer the null-coalescing
    /// makes the condition false, so setup proceeds at once.
    /// </summary>
    IEnumerator Start() {
        while (LORRIVEX.World.worldSerializer?.isLoadingInProgress ?? false) {
            yield return null;
        }

        if (heightfield != null && heightfieldTexture != null) {
            heightfield.CopyHeightTexture(heightfieldTexture);
        }

        if (heightfield != null && effectsTexture != null) {
            heightfield.CopyEffectsTexture(effectsTexture);
        }

        // Seeding here, before any spawn position is drawn, makes the player and child positions
        // follow the same random sequence for a given seed, as long as nothing else draws from
        // UnityEngine.Random in between.
        Random.InitState(seed);
        StartCoroutine(InitializeChildren());
        OvernightRunner.Run();
    }

    /// <summary>
    /// Creates the player first and waits for it, because children are only spawned after
    /// possession; a missing template or failed creation ends the routine with no children spawned.
    /// </summary>
    IEnumerator InitializeChildren() {
        if (playerTemplate == null || !TryGetTemplateIndex(playerTemplate, out int playerTemplateIndex, "playerTemplate")) {
            yield break;
        }

        // An unfound spawn spot is not fatal: the player is placed at the world origin instead.
        if (!TryGetRandomWalkableSpawnPosition(out Vector3 playerSpawnPosition)) {
            Debug.LogWarning("[Singleplayer] Failed to find a walkable player spawn location.");
            playerSpawnPosition = Vector3.zero;
        }

        Handle playerHandle = Handle.Null;
        bool playerCreated = false;
        // Creation reports back through the callback, so the two locals captured by the lambda
        // carry the result out of it.
        LORRIVEX.World.lorrivex.CreateInstance(
            Matrix4x4.TRS(playerSpawnPosition, Quaternion.identity, Vector3.one),
            playerTemplateIndex,
            createdHandle => {
                playerHandle = createdHandle;
                playerCreated = true;
            }
        );

        while (!playerCreated) {
            yield return null;
        }

        // A null handle delivered to the callback means creation failed.
        if (playerHandle.isNull) {
            Debug.LogWarning("[Singleplayer] Failed to create the player instance.");
            yield break;
        }

        LORRIVEX.World.playerController?.gameObject.SetActive(true);
        LORRIVEX.World.playerController?.Possess(playerHandle);

        if (!TryGetSpawnTemplateIndex(out int templateIndex)) {
            yield break;
        }

        // A negative configured start count is treated as zero, which SpawnChildren turns into no
        // spawn.
        SpawnChildren(Mathf.Max(0, childCountStart), templateIndex);
        yield return null;
    }

    public void GrowChildren(System.Action onComplete) {
        StartCoroutine(GrowChildrenRoutine(onComplete));
    }

    /// <summary>
    /// Invokes onComplete both when the spawn template is missing and after spawning, so the caller
    /// is released either way.
    /// </summary>
    IEnumerator GrowChildrenRoutine(System.Action onComplete) {
        if (!TryGetSpawnTemplateIndex(out int templateIndex)) {
            onComplete?.Invoke();
            yield break;
        }

        int currentChildCount = GetCurrentChildCount();
        // Growth is the current count times the multiplier, rounded up: 7 children at 0.3 gives
        // 2.1, so 3 more; 0 children gives 0 and nothing spawns.
        int growthCount = Mathf.CeilToInt(currentChildCount * childGrowthMult);
        if (childGrowthAnimationPrefab != null) {
            bool animationFinished = false;
            // The counter animation must call its completion callback, because spawning waits for
            // it; without a prefab the children spawn immediately.
            var animation = Instantiate(childGrowthAnimationPrefab, childGrowthUIParent, false);
            animation.AnimateChildCounter(growthCount, () => animationFinished = true);
            while (!animationFinished) {
                yield return null;
            }
        }

        SpawnChildren(growthCount, templateIndex);
        onComplete?.Invoke();
    }

    public void RunOvernight() {
        // Days whose remainder after division by 3 is 2 (days 2, 5, 8, ...) get MORNING hunger and
        // all others EVENING; the type is set before hunger is increased.
        World.lorrivexHungerBehavior.SetHungerType((World.dayManager.Day % 3 == 2) ? HungerType.MORNING : HungerType.EVENING);
        World.lorrivexHungerBehavior.IncreaseHunger();
    }

    bool TryGetSpawnTemplateIndex(out int templateIndex) {
        return TryGetTemplateIndex(spawnTemplate, out templateIndex, "spawnTemplate");
    }

    /// <summary>
    /// The index is -1 when the template or the world's lorrivex is missing, and any index outside
    /// the template entry list fails with a warning naming templateLabel.
    /// </summary>
    bool TryGetTemplateIndex(Template template, out int templateIndex, string templateLabel) {
        templateIndex = template == null ? -1 : World.lorrivex != null ? World.lorrivex.GetTemplateIndex(template) : -1;
        var templates = World.lorrivex?.GetTemplateEntries();
        if (World.lorrivex == null || templates == null || templateIndex < 0 || templateIndex >= templates.Count) {
            Debug.LogWarning($"[Singleplayer] {templateLabel} is not configured.");
            return false;
        }

        return true;
    }

    public int GetCurrentChildCount() {
        if (!TryGetSpawnTemplateIndex(out int templateIndex)) {
            return 0;
        }

        return GetCurrentChildCount(templateIndex);
    }

    /// <summary>
    /// Assumes World.lorrivex is present; the public overload calls this only after the template
    /// lookup has confirmed it. Missing or null entries count as zero children.
    /// </summary>
    int GetCurrentChildCount(int templateIndex) {
        var templates = World.lorrivex.GetTemplateEntries();
        if (templates == null || templateIndex < 0 || templateIndex >= templates.Count || templates[templateIndex] == null) {
            return 0;
        }

        return templates[templateIndex].count;
    }

    /// <summary>
    /// Returns how many children were actually requested for creation, which can be fewer than
    /// childCount when walkable spots run out.
    /// </summary>
    int SpawnChildren(int childCount, int templateIndex) {
        if (childCount <= 0) {
            return 0;
        }

        var transforms = new List<Matrix4x4>(childCount);
        // Caps random tries so sparse terrain cannot loop forever: 3 children allow max(96, 64) =
        // 96 tries, 1 child allows 64.
        int maxAttempts = Mathf.Max(childCount * 32, 64);
        int attempts = 0;
        while (transforms.Count < childCount && attempts < maxAttempts) {
            attempts++;
            if (TryGetRandomWalkableSpawnPosition(out Vector3 position)) {
                transforms.Add(Matrix4x4.TRS(position, Quaternion.identity, Vector3.one));
            }
        }

        if (transforms.Count == 0) {
            Debug.LogWarning("[Singleplayer] Failed to find any walkable child spawn locations.");
            return 0;
        }

        if (transforms.Count < childCount) {
            Debug.LogWarning($"[Singleplayer] Only found {transforms.Count}/{childCount} walkable child spawn locations within {maxAttempts} attempts.");
        }

        // All found transforms go out in one batched call, with no completion callback.
        LORRIVEX.World.lorrivex?.CreateInstances(transforms.ToArray(), templateIndex, null);
        return transforms.Count;
    }

    /// <summary>
    /// Moves each light on its own circle around its base, with a radius of 1 to 3 and an orbit
    /// speed of 0.3 to 1.0 radians per second. A vertical bob of sin(...) + 1.5 keeps it between
    /// 0.5 and 2.5 above the base. The loop never ends once started, and bases and colors must hold
    /// at least ids.Count entries.
    /// </summary>
    IEnumerator AnimateLights(List<int> ids, List<Vector3> bases, List<Color> colors) {
        int n = ids.Count;
        var yPhases = new float[n];
        var ySpeeds = new float[n];
        var orbitPhases = new float[n];
        var orbitSpeeds = new float[n];
        var orbitRadii = new float[n];
        for (int i = 0; i < n; i++) {
            yPhases[i] = Random.value * Mathf.PI * 2f;
            ySpeeds[i] = Random.Range(0.5f, 1.5f);
            orbitPhases[i] = Random.value * Mathf.PI * 2f;
            orbitSpeeds[i] = Random.Range(0.3f, 1.0f);
            orbitRadii[i] = Random.Range(1.0f, 3f);
        }
        while (true) {
            float t = Time.time;
            for (int i = 0; i < n; i++) {
                float yOffset = Mathf.Sin(t * ySpeeds[i] + yPhases[i]) + 1.5f;
                float angle = t * orbitSpeeds[i] + orbitPhases[i];
                float r = orbitRadii[i];
                var offset = new Vector3(Mathf.Cos(angle) * r, yOffset, Mathf.Sin(angle) * r);
                var pos = bases[i] + offset;
                Debug.DrawLine(pos, pos + Vector3.up * 0.5f, colors[i]);
                lightManager.UpdateLight(ids[i], pos, colors[i]);
            }

            yield return null;
        }
    }

    /// <summary>
    /// Picks a random column within radius of the main camera, or of the origin without a camera,
    /// and returns the centre of the first walkable block found scanning down from the heightfield
    /// surface.
    /// </summary>
    bool TryGetRandomWalkableSpawnPosition(out Vector3 position) {
        if (navManager == null) {
            position = Vector3.zero;
            return false;
        }

        var center = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        int baseX = Mathf.FloorToInt(center.x);
        int baseZ = Mathf.FloorToInt(center.z);
        // Random.Range with ints excludes the upper bound, so with radius 50 the offset runs from
        // -50 to 49.
        int randomX = baseX + Random.Range(-radius, radius);
        int randomZ = baseZ + Random.Range(-radius, radius);
        int maxY = 0;
        // Without a heightfield only y = 0 is tested; otherwise the start height is clamped to
        // 0..255.
        if (heightfield != null) {
            maxY = Mathf.Clamp(Mathf.FloorToInt(heightfield.GetWorldHeightAtQuadCenter(randomX, randomZ)), 0, 255);
        }

        // Scan downward until we find a walkable block that can support a full agent.
        for (int y = maxY; y >= 0; y--) {
            var candidate = new Vector3Int(randomX, y, randomZ);
            if (navManager.IsWalkableSurface(candidate)) {
                // Adds 0.5 on x and z to stand in the middle of the block; y stays at the block
                // coordinate.
                position = new Vector3(candidate.x + 0.5f, candidate.y, candidate.z + 0.5f);
                return true;
            }
        }

        position = Vector3.zero;
        return false;
    }
}
