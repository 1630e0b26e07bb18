/*
 * Drives a face mesh each frame after animation. It plays random procedural blinks through
 * blendshape weights and snaps chosen blendshapes to 0 or 100. When look-at is enabled, it also
 * turns a head bone and shifts eye-material offsets toward a target. OnEnable resolves blendshape
 * names to indices on the shared mesh, and every later step uses those indices, treating -1 as
 * absent. UpdateBlink advances a small state machine (procedural blink, animator-driven blink or
 * waiting), and ApplyBlinkWeight turns that state into weights. The look target is a temporary
 * LORRIVEX handle with an expiry time, or else the serialized Transform or world point.
 */
using System;
using UnityEngine;

/// <summary>
/// A high execution order plus LateUpdate means these writes follow the Animator's evaluation, and
/// the LateUpdate of lower-ordered scripts, in the same frame.
/// </summary>
[DefaultExecutionOrder(1001), RequireComponent(typeof(SkinnedMeshRenderer))]
public class FaceAnimations : MonoBehaviour {
    /// <summary>
    /// GetNextBlinkDelay draws the wait between blinks from blinkTimerMin to blinkTimerMax seconds,
    /// and blinkDuration is how long the blink shape is held at 100.
    /// </summary>
    [Header("Blink Settings"), SerializeField, Min(0.25f)] private float blinkTimerMin = 2.5f;
    [SerializeField, Min(0.5f)] private float blinkTimerMax = 6f;
    [SerializeField, Min(0.05f)] private float blinkDuration = 0.18f;
    /// <summary>
    /// Held at 100 during a procedural blink; if something else sets it above 0, procedural
    /// blinking yields to it.
    /// </summary>
    [SerializeField] private string blinkBlendshape = "eyes_closed";
    // Name of the base default-eye blendshape (e.g. "eyes_open").
    // While the blink filter is active or the animator drives the blink, this one is set to 0.
    // If empty, the eye-open safeguard is skipped.
    [SerializeField] private string defaultEyeBlendshape = string.Empty;
    // Per-side default-eye blendshapes. Set to 0 while blinking or while a base default-eye blendshape is in use.
    [SerializeField] private string rightDefaultEyeBlendshape = string.Empty;
    [SerializeField] private string leftDefaultEyeBlendshape = string.Empty;
    // If any of these blendshapes are active, blinking is skipped.
    [SerializeField] private string[] blinkFilterBlendshapes = Array.Empty<string>();
    // These blendshapes are set to 0 while a blink is playing.
    [SerializeField] private string[] blinkOverrideBlendshapes = Array.Empty<string>();
    // These blendshapes are snapped to either 0 or 100 every frame.
    [SerializeField] private string[] quantizeBlendshapes = Array.Empty<string>();

    /// <summary>
    /// With allowHeadAndPupilLookAt off, LateUpdate stops after the blendshape steps, so neither
    /// the head nor the eye materials are touched.
    /// </summary>
    [Header("Look Settings")]
    [SerializeField] private bool allowHeadAndPupilLookAt;
    /// <summary>
    /// lookTarget takes precedence over worldLookTarget, and both are ignored while a LORRIVEX
    /// handle is set.
    /// </summary>
    [SerializeField] private Transform lookTarget;
    [SerializeField] private Vector3 worldLookTarget;

    [Header("Look At References"), SerializeField] private Renderer eyeRenderer;
    [SerializeField] private Transform head;
    [SerializeField] private Animator animator;

    [Header("Eye Configuration")]
    [SerializeField] private Vector3 localEyeCenter = new(0.05f, 0f, 0f);
    /// <summary>
    /// These index eyeRenderer's material array; an index outside the array leaves that eye without
    /// a material instance, so its pupil is never moved or retextured.
    /// </summary>
    [SerializeField] private int rightEyeMaterialIndex;
    [SerializeField] private int leftEyeMaterialIndex = 1;
    [SerializeField] private float lookOffsetMultiplier = 1f;
    /// <summary>
    /// maxLookDegrees caps how far the head may turn from its rest pose relative to its parent;
    /// headLookLerpSpeed scales the per-frame blend toward the target.
    /// </summary>
    [SerializeField] private float maxLookDegrees = 70f;
    [SerializeField] private float headLookLerpSpeed = 4f;
    /// <summary>
    /// Scales only the downward part of the look direction, so the head pitches down less than it
    /// turns up.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float belowYMultiplier = 0.6f;

    /// <summary>
    /// Animator float whose value, clamped to 0..1, fades head look out; at 1 the animated head
    /// pose is left untouched.
    /// </summary>
    private static readonly int noHeadLookParameterID = Animator.StringToHash("no_head_look");

    private SkinnedMeshRenderer skinnedMeshRenderer;
    /// <summary>
    /// Blendshape indices are resolved in OnEnable; -1 means the name was empty or not found on the
    /// mesh.
    /// </summary>
    private int blinkIndex = -1;
    private int defaultEyeIndex = -1;
    private int rightDefaultEyeIndex = -1;
    private int leftDefaultEyeIndex = -1;
    private int[] blinkFilterIndices = Array.Empty<int>();
    private int[] blinkOverrideIndices = Array.Empty<int>();
    private int[] quantizeIndices = Array.Empty<int>();
    /// <summary>
    /// blinkActive means a procedural blink is playing and blinkTimer counts its remaining time.
    /// blinkControlledByAnimator means the blink shape was found above 0 with no procedural blink.
    /// Otherwise blinkTimer counts down to the next blink.
    /// </summary>
    private bool blinkActive;
    private bool blinkControlledByAnimator;
    private float blinkTimer;

    /// <summary>
    /// Per-eye material copies, destroyed in OnDestroy; the default pupil textures are read from
    /// them once, so SetPupilTexture(null) can restore them.
    /// </summary>
    private Material _rightEyeMaterialInstance;
    private Material _leftEyeMaterialInstance;
    private Texture _rightEyeDefaultPupilTexture;
    private Texture _leftEyeDefaultPupilTexture;

    /// <summary>
    /// defaultLocalHeadRotation is the rest pose at the centre of the look clamp;
    /// cachedLocalHeadRotation keeps last frame's look result so that result survives the animator
    /// rewriting the head.
    /// </summary>
    private Quaternion defaultLocalHeadRotation;
    private Quaternion cachedLocalHeadRotation = Quaternion.identity;

    /// <summary>
    /// A temporary target is a handle plus an unscaled-time expiry plus the last position the map
    /// manager reported for it.
    /// </summary>
    private LORRIVEX.Handle _activeLORRIVEXHandle = LORRIVEX.Handle.Null;
    private float _lorrivexLookEndTime;
    private Vector3 _cachedLORRIVEXTargetPosition;
    private bool _hasCachedLORRIVEXTargetPosition;

    private void Awake() {
        skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
        EnsureEyeMaterialInstances();

        defaultLocalHeadRotation = head ? head.localRotation : Quaternion.identity;
        cachedLocalHeadRotation = head ? head.localRotation : Quaternion.identity;
    }

    private void OnEnable() {
        if (skinnedMeshRenderer == null) {
            skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
        }

        // Without a mesh, the indices keep their previous values (-1 on the first enable), so
        // blinking and the weight writes stay off.
        if (skinnedMeshRenderer == null || skinnedMeshRenderer.sharedMesh == null) {
            return;
        }

        blinkIndex = skinnedMeshRenderer.sharedMesh.GetBlendShapeIndex(blinkBlendshape);
        blinkFilterIndices = FindBlendshapeIndices(blinkFilterBlendshapes);
        blinkOverrideIndices = FindBlendshapeIndices(blinkOverrideBlendshapes);
        quantizeIndices = FindBlendshapeIndices(quantizeBlendshapes);
        defaultEyeIndex = FindBlendshapeIndex(defaultEyeBlendshape);
        rightDefaultEyeIndex = FindBlendshapeIndex(rightDefaultEyeBlendshape);
        leftDefaultEyeIndex = FindBlendshapeIndex(leftDefaultEyeBlendshape);

        blinkActive = false;
        blinkControlledByAnimator = false;
        // Starts with a full random wait, so a freshly enabled face does not blink at once.
        blinkTimer = GetNextBlinkDelay();

        ApplyBlinkWeight();
    }

    private void LateUpdate() {
        // Blink state is updated before weights are applied. Quantizing runs last, so it also
        // snaps any quantize-listed weights that ApplyBlinkWeight wrote.
        UpdateBlink();
        ApplyBlinkWeight();
        ApplyQuantizedBlendshapeWeights();

        if (!allowHeadAndPupilLookAt) {
            return;
        }

        // Refreshes or expires the temporary target before a position is chosen. With a handle set
        // but no cached position yet, the lookup fails and the head and pupils keep their last
        // state this frame.
        UpdateLORRIVEXTarget();

        if (!TryGetLookTargetPosition(out Vector3 targetPosition)) {
            return;
        }

        UpdateHeadLook(targetPosition);
        UpdatePupilLook(targetPosition);
    }

    /// <summary>
    /// Clearing both flags before ApplyBlinkWeight sets the blink shape to 0, so a disabled face is
    /// not left mid-blink.
    /// </summary>
    private void OnDisable() {
        blinkActive = false;
        blinkControlledByAnimator = false;
        blinkTimer = 0f;
        ApplyBlinkWeight();
    }

    private void OnDestroy() {
        Destroy(_rightEyeMaterialInstance);
        Destroy(_leftEyeMaterialInstance);
    }

    private void UpdateBlink() {
        if (blinkIndex < 0) {
            return;
        }

        // During a procedural blink, a filter shape turning on cancels it and restarts the wait;
        // otherwise the blink ends once its duration runs out.
        if (blinkActive) {
            blinkControlledByAnimator = false;

            if (!CanBlink()) {
                blinkActive = false;
                blinkTimer = GetNextBlinkDelay();
                return;
            }

            blinkTimer -= Time.deltaTime;
            if (blinkTimer <= 0f) {
                blinkActive = false;
                blinkTimer = GetNextBlinkDelay();
            }

            return;
        }

        // An animated blink takes over. The wait is redrawn once, on entering this state, and is
        // not counted down while the state lasts, so a procedural blink cannot follow straight
        // after the animated one ends.
        if (IsBlinkBlendshapeActive()) {
            if (!blinkControlledByAnimator) {
                blinkTimer = GetNextBlinkDelay();
            }

            blinkControlledByAnimator = true;
            return;
        }

        blinkControlledByAnimator = false;

        blinkTimer -= Time.deltaTime;
        if (blinkTimer > 0f) {
            return;
        }

        // A due blink blocked by a filter shape is postponed by a fresh random delay rather than
        // retried every frame.
        if (!CanBlink()) {
            blinkTimer = GetNextBlinkDelay();
            return;
        }

        blinkActive = true;
        blinkTimer = Mathf.Max(0f, blinkDuration);
    }

    private void ApplyBlinkWeight() {
        if (skinnedMeshRenderer == null) {
            return;
        }

        // Weights are rewritten every frame from the state. Example with every shape set and no
        // filter: while waiting, the side eyes get 0 (because a base eye exists), the base eye 100
        // and the blink 0. A procedural blink gives side eyes 0, base eye 100 and blink 100. An
        // animated blink gives side eyes 0 and base eye 0, and leaves the blink as animated.
        bool filtered = IsBlinkFiltered();
        bool showingBlink = blinkActive;
        bool hideSideDefaultEyes = defaultEyeIndex >= 0 || showingBlink || blinkControlledByAnimator;

        if (rightDefaultEyeIndex >= 0) {
            skinnedMeshRenderer.SetBlendShapeWeight(rightDefaultEyeIndex, hideSideDefaultEyes ? 0f : 100f);
        }

        if (leftDefaultEyeIndex >= 0) {
            skinnedMeshRenderer.SetBlendShapeWeight(leftDefaultEyeIndex, hideSideDefaultEyes ? 0f : 100f);
        }

        if (defaultEyeIndex >= 0) {
            skinnedMeshRenderer.SetBlendShapeWeight(defaultEyeIndex, filtered || blinkControlledByAnimator ? 0f : 100f);
        }

        // Skipped when the blink and base eye name the same shape, so the base-eye weight written
        // above stands. While the animator drives the blink, its weight is left alone.
        if (blinkIndex >= 0 && blinkIndex != defaultEyeIndex) {
            if (showingBlink) {
                skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, 100f);
            } else if (!blinkControlledByAnimator) {
                skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, 0f);
            }
        }

        // Override shapes are zeroed only during a procedural blink and are not restored here
        // afterwards.
        if (showingBlink) {
            for (int i = 0; i < blinkOverrideIndices.Length; i++) {
                skinnedMeshRenderer.SetBlendShapeWeight(blinkOverrideIndices[i], 0f);
            }
        }
    }

    private void ApplyQuantizedBlendshapeWeights() {
        if (skinnedMeshRenderer == null) {
            return;
        }

        for (int i = 0; i < quantizeIndices.Length; i++) {
            int index = quantizeIndices[i];
            float weight = skinnedMeshRenderer.GetBlendShapeWeight(index);
            // The threshold is 50: a weight of 49.9 becomes 0, and 50 becomes 100.
            skinnedMeshRenderer.SetBlendShapeWeight(index, weight >= 50f ? 100f : 0f);
        }
    }

    private bool CanBlink() {
        if (skinnedMeshRenderer == null || blinkIndex < 0) {
            return false;
        }

        return !IsBlinkFiltered();
    }

    private bool IsBlinkBlendshapeActive() {
        return skinnedMeshRenderer != null && blinkIndex >= 0 && skinnedMeshRenderer.GetBlendShapeWeight(blinkIndex) > 0f;
    }

    private bool IsBlinkFiltered() {
        // Any filter shape above 0 counts, and an empty filter list never filters. Both callers
        // check skinnedMeshRenderer before calling.
        for (int i = 0; i < blinkFilterIndices.Length; i++) {
            if (skinnedMeshRenderer.GetBlendShapeWeight(blinkFilterIndices[i]) > 0f) {
                return true;
            }
        }

        return false;
    }

    private float GetNextBlinkDelay() {
        // A negative min becomes 0, and a max below the min collapses the range: min 3 with max 1
        // always gives 3.
        float minDelay = Mathf.Max(0f, blinkTimerMin);
        float maxDelay = Mathf.Max(minDelay, blinkTimerMax);
        return UnityEngine.Random.Range(minDelay, maxDelay);
    }

    private int[] FindBlendshapeIndices(string[] blendshapeNames) {
        if (skinnedMeshRenderer == null || skinnedMeshRenderer.sharedMesh == null || blendshapeNames == null) {
            return Array.Empty<int>();
        }

        // Empty or unknown names are dropped and the array is shrunk to the matches. For names a,
        // empty, missing and b, only the indices of a and b remain; duplicate names are kept.
        int[] indices = new int[blendshapeNames.Length];
        int count = 0;

        for (int i = 0; i < blendshapeNames.Length; i++) {
            string blendshapeName = blendshapeNames[i];
            if (string.IsNullOrEmpty(blendshapeName)) {
                continue;
            }

            int index = skinnedMeshRenderer.sharedMesh.GetBlendShapeIndex(blendshapeName);
            if (index >= 0) {
                indices[count++] = index;
            }
        }

        Array.Resize(ref indices, count);
        return indices;
    }

    private int FindBlendshapeIndex(string blendshapeName) {
        if (skinnedMeshRenderer == null || skinnedMeshRenderer.sharedMesh == null || string.IsNullOrEmpty(blendshapeName)) {
            return -1;
        }

        return skinnedMeshRenderer.sharedMesh.GetBlendShapeIndex(blendshapeName);
    }

    // Sets the blendshape that should be shown when the eyes are open (i.e. default / resting state).
    // Pass an empty string to disable the safeguard.
    public void SetDefaultEyeBlendshape(string blendshapeName) {
        int previousIndex = defaultEyeIndex;
        defaultEyeBlendshape = blendshapeName ?? string.Empty;
        defaultEyeIndex = FindBlendshapeIndex(defaultEyeBlendshape);

        // The replaced shape is zeroed so it does not stay at its last weight once this component
        // stops writing it; ApplyBlinkWeight then sets the new shape.
        if (previousIndex >= 0 && previousIndex != defaultEyeIndex && skinnedMeshRenderer != null) {
            skinnedMeshRenderer.SetBlendShapeWeight(previousIndex, 0f);
        }

        ApplyBlinkWeight();
    }

    // Sets the default-eye blendshape of one side; true is the right eye, false the left eye.
    public void SetDefaultEyeBlendshape(bool eyeSide, string blendshapeName) {
        if (eyeSide) {
            int previousIndex = rightDefaultEyeIndex;
            rightDefaultEyeBlendshape = blendshapeName ?? string.Empty;
            rightDefaultEyeIndex = FindBlendshapeIndex(rightDefaultEyeBlendshape);

            if (previousIndex >= 0 && previousIndex != rightDefaultEyeIndex && skinnedMeshRenderer != null) {
                skinnedMeshRenderer.SetBlendShapeWeight(previousIndex, 0f);
            }
        } else {
            int previousIndex = leftDefaultEyeIndex;
            leftDefaultEyeBlendshape = blendshapeName ?? string.Empty;
            leftDefaultEyeIndex = FindBlendshapeIndex(leftDefaultEyeBlendshape);

            if (previousIndex >= 0 && previousIndex != leftDefaultEyeIndex && skinnedMeshRenderer != null) {
                skinnedMeshRenderer.SetBlendShapeWeight(previousIndex, 0f);
            }
        }

        ApplyBlinkWeight();
    }

    public void TriggerBlink() {
        // Refused when the component is disabled, has no blink shape, is showing an animated
        // blink, or is filtered. During a procedural blink, it restarts the full duration.
        if (!isActiveAndEnabled || blinkIndex < 0 || (!blinkActive && IsBlinkBlendshapeActive()) || !CanBlink()) {
            return;
        }

        blinkControlledByAnimator = false;
        blinkActive = true;
        blinkTimer = Mathf.Max(0f, blinkDuration);
    }

#region PUPIL CONTROLLER

    public void SetPupilTexture(Texture pupilTexture) {
        // Creates the material instances on demand in case Awake has not run yet.
        EnsureEyeMaterialInstances();

        // A null texture restores each eye's default pupil texture, captured when its material
        // instance was created.
        Texture rightPupilTexture = pupilTexture != null ? pupilTexture : _rightEyeDefaultPupilTexture;
        Texture leftPupilTexture = pupilTexture != null ? pupilTexture : _leftEyeDefaultPupilTexture;

        if (_rightEyeMaterialInstance != null) {
            _rightEyeMaterialInstance.mainTexture = rightPupilTexture;
        }

        if (_leftEyeMaterialInstance != null) {
            _leftEyeMaterialInstance.mainTexture = leftPupilTexture;
        }
    }

    public void SetTemporaryLORRIVEXTarget(LORRIVEX.Handle handle, float duration) {
        // With look-at off or a null handle, any current temporary target is dropped instead.
        if (!allowHeadAndPupilLookAt || handle.isNull) {
            RevokeLORRIVEXTarget();
            return;
        }

        _activeLORRIVEXHandle = handle;
        // Expiry uses unscaled time, so Time.timeScale does not affect it; a negative duration
        // becomes 0, and the target expires on the next LateUpdate. The cached position is cleared
        // so the previous target's position is not reused.
        _lorrivexLookEndTime = Time.unscaledTime + Mathf.Max(0f, duration);
        _hasCachedLORRIVEXTargetPosition = false;
    }

    public void RevokeLORRIVEXTarget() {
        _activeLORRIVEXHandle = LORRIVEX.Handle.Null;
        _hasCachedLORRIVEXTargetPosition = false;
    }

    /// <summary>
    /// Checks the clock directly, because expiry is otherwise applied only in LateUpdate while
    /// look-at is enabled.
    /// </summary>
    public bool temporaryLORRIVEXTargetActive => allowHeadAndPupilLookAt && !_activeLORRIVEXHandle.isNull && Time.unscaledTime < _lorrivexLookEndTime;

    private void EnsureEyeMaterialInstances() {
        if (eyeRenderer == null) {
            return;
        }

        // Renderer.materials gives this renderer its own material copies, so texture and vector
        // changes affect only these eyes.
        Material[] eyeMaterials = eyeRenderer.materials;

        // Each eye is set up once; later calls only fill in an eye that is still missing.
        if (_rightEyeMaterialInstance == null && rightEyeMaterialIndex >= 0 && rightEyeMaterialIndex < eyeMaterials.Length) {
            _rightEyeMaterialInstance = eyeMaterials[rightEyeMaterialIndex];
            _rightEyeDefaultPupilTexture = _rightEyeMaterialInstance.GetTexture(Constants.baseMapID);
        }

        if (_leftEyeMaterialInstance == null && leftEyeMaterialIndex >= 0 && leftEyeMaterialIndex < eyeMaterials.Length) {
            _leftEyeMaterialInstance = eyeMaterials[leftEyeMaterialIndex];
            _leftEyeDefaultPupilTexture = _leftEyeMaterialInstance.GetTexture(Constants.baseMapID);
        }
    }

    private void UpdateLORRIVEXTarget() {
        if (_activeLORRIVEXHandle.isNull) {
            return;
        }

        if (Time.unscaledTime >= _lorrivexLookEndTime) {
            RevokeLORRIVEXTarget();
            return;
        }

        // If the map manager reports no position this frame, the last cached one is kept.
        if (LORRIVEX.World.mapManager != null && LORRIVEX.World.mapManager.TryGetCachedPosition(_activeLORRIVEXHandle, out Vector3 cachedPos)) {
            _cachedLORRIVEXTargetPosition = cachedPos;
            _hasCachedLORRIVEXTargetPosition = true;
        }
    }

    private bool TryGetLookTargetPosition(out Vector3 targetPosition) {
        if (!_activeLORRIVEXHandle.isNull) {
            targetPosition = _cachedLORRIVEXTargetPosition;
            return _hasCachedLORRIVEXTargetPosition;
        }

        targetPosition = lookTarget != null ? lookTarget.position : worldLookTarget;
        return true;
    }

    private void UpdateHeadLook(Vector3 targetPosition) {
        if (!head || !head.parent) {
            return;
        }

        // A lookWeight of 1 means full look; 0 leaves the animated head untouched.
        float lookWeight = animator != null ? 1f - Mathf.Clamp01(animator.GetFloat(noHeadLookParameterID)) : 1f;
        // Restores last frame's look result over the animated pose, in proportion to lookWeight.
        // Without this, the smoothing below would restart from the animation every frame.
        head.localRotation = Quaternion.LerpUnclamped(head.localRotation, cachedLocalHeadRotation, lookWeight);

        Vector3 lookDir = targetPosition - head.position;
        // Example with belowYMultiplier 0.6: a target 1 below and 2 ahead becomes 0.6 below, so
        // the head tilts down less.
        if (lookDir.y < 0f) {
            lookDir.y *= belowYMultiplier;
        }

        Quaternion targetRotation = Tools.SafeLookRotation(lookDir, head.parent.up);
        // Clamps the goal to at most maxLookDegrees from the rest pose, measured in the parent's
        // frame; with 70, a target directly behind gives a 70-degree turn.
        targetRotation = Quaternion.RotateTowards(head.parent.rotation * defaultLocalHeadRotation, targetRotation, maxLookDegrees);
        // This blend depends on frame rate: at 60 fps, with speed 4 and full weight, each frame
        // covers about 6.7 percent of the remaining angle.
        head.rotation = Quaternion.LerpUnclamped(head.rotation, targetRotation, Time.deltaTime * headLookLerpSpeed * lookWeight);
        // Saved for the restore step in the next frame.
        cachedLocalHeadRotation = head.localRotation;
    }

    private void UpdatePupilLook(Vector3 targetPosition) {
        if (eyeRenderer == null || head == null) {
            return;
        }

        // Working in head space lets the same target vector serve both eyes; the left eye centre
        // is the right one mirrored across x.
        Vector3 localTargetPosition = head.InverseTransformPoint(targetPosition);

        // Only x and y of the normalized target-to-eye direction reach the material, scaled by
        // lookOffsetMultiplier. Example: a target at (0,0,1) with eye (0.05,0,0) gives about
        // (0.05,0,-0.999), so the offset is about (0.05,0).
        Vector3 rightLookDir = (localEyeCenter - localTargetPosition).normalized;
        Vector2 rightOffset = new Vector2(rightLookDir.x, rightLookDir.y) * lookOffsetMultiplier;

        if (_rightEyeMaterialInstance != null) {
            _rightEyeMaterialInstance.SetVector(Constants.lookOffsetID, rightOffset);
        }

        Vector3 leftEyeCenter = new Vector3(-localEyeCenter.x, localEyeCenter.y, localEyeCenter.z);
        Vector3 leftLookDir = (leftEyeCenter - localTargetPosition).normalized;
        Vector2 leftOffset = new Vector2(leftLookDir.x, leftLookDir.y) * lookOffsetMultiplier;

        if (_leftEyeMaterialInstance != null) {
            _leftEyeMaterialInstance.SetVector(Constants.lookOffsetID, leftOffset);
        }
    }
#endregion

    /// <summary>
    /// Draws editor lines from each eye centre and from the head to the current look target while
    /// the object is selected.
    /// </summary>
    private void OnDrawGizmosSelected() {
        if (!allowHeadAndPupilLookAt || head == null) {
            return;
        }

        if (!TryGetLookTargetPosition(out Vector3 targetPosition)) {
            return;
        }

        Gizmos.color = Color.magenta;
        Gizmos.DrawLine(head.TransformPoint(localEyeCenter), targetPosition);

        Vector3 leftEyeCenter = new Vector3(-localEyeCenter.x, localEyeCenter.y, localEyeCenter.z);
        Gizmos.DrawLine(head.TransformPoint(leftEyeCenter), targetPosition);
        Gizmos.DrawLine(head.position, targetPosition);
    }
}
