/*
 * Keeps a trimmed name for each LORRIVEX instance, keyed by its handle's stable index, and shows
 * those names as labels placed over the instances each frame. Labels come from a prefab pool built
 * in Awake, with room for maxVisibleNames entries. When the distant-hover target changes, a named
 * instance gets a pooled label and its handle is registered with World.fakeLORRIVEXManager.
 * LateUpdate reads positions back from that manager to hide, scale and place each label. Removing
 * a label unregisters the handle and returns the label to the pool. When headpat mode turns on, an
 * input field lets the player rename the instance held in carry slot 0, and names are saved to and
 * loaded from a "NAM" world section.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Owns LORRIVEX instance names, the naming UI, and in-world name labels.
    /// Registers its section with the world serializer.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1100)]
    public sealed class LORRIVEXNames : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// Key passed to WorldSerializer.Register that identifies this component's section of saved
        /// world data.
        /// </summary>
        private const string WorldSerializationSectionId = "lorrivex.names";

        [SerializeField]
        private GameObject namePrefab;

        [SerializeField]
        private Transform nameContainer;

        [SerializeField]
        [Min(0)]
        private int maxVisibleNames = 10;

        /// <summary>
        /// Optional override; when it is unset, ActiveCamera falls back to the hand's camera and
        /// then to Camera.main.
        /// </summary>
        [SerializeField]
        private Camera camera;

        [SerializeField]
        private Vector3 nameOffset = Vector3.up;

        /// <summary>
        /// Evaluated at distance divided by maxLabelDistance, so the curve's input runs from 0 to
        /// 1; the default flat curve gives scale 1 at every distance.
        /// </summary>
        [SerializeField]
        private AnimationCurve labelScaling = AnimationCurve.Linear(0f, 1f, 1f, 1f);

        /// <summary>
        /// Labels farther than this from the camera are hidden; at 0, only a label at exactly the
        /// camera's position stays visible.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float maxLabelDistance = 50f;

        [Header("Naming")]
        [SerializeField]
        private TMP_InputField namingField;

        [SerializeField]
        private GameObject namingFieldContainer;

        /// <summary>
        /// Keyed by Handle.stableIndex; SetName and LoadWorldSerialization never store an empty or
        /// whitespace-only name.
        /// </summary>
        private readonly Dictionary<ushort, string> _names = new Dictionary<ushort, string>();
        /// <summary>
        /// Each ActiveName object moves between this list and _labelPool, so together they hold
        /// every label created in Awake.
        /// </summary>
        private readonly List<ActiveName> _activeNames = new List<ActiveName>();
        private readonly List<ActiveName> _labelPool = new List<ActiveName>();
        /// <summary>
        /// The instance the naming field currently edits; it is Handle.Null while the field is
        /// hidden.
        /// </summary>
        private Handle _namingHandle = Handle.Null;
        /// <summary>
        /// The instance last reported by the hand's distant hover, or Handle.Null when nothing is
        /// hovered.
        /// </summary>
        private Handle _distantHoverHandle = Handle.Null;

        private Camera ActiveCamera => camera != null ? camera : PlayerController.hand?.Camera ?? Camera.main;
        public int NamedInstanceCount => _names.Count;

        #region Unity Lifecycle

        /// <summary>
        /// Fills the pool before any name can be shown, so AddActiveName never has to instantiate
        /// during play.
        /// </summary>
        private void Awake()
        {
            namingField?.onSubmit.AddListener(OnNamingSubmitted);
            SetNamingFieldVisible(false);
            EnsureLabelPoolSize();
        }

        /// <summary>
        /// Calls OnDistantHoverChanged right after subscribing, so an instance already hovered gets
        /// its label without waiting for the next change; TrimVisibleNames then enforces the
        /// current cap.
        /// </summary>
        private void OnEnable()
        {
            if (World.lorrivex != null)
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
            if (PlayerController.hand != null)
            {
                PlayerController.hand.onDistantHoverChanged += OnDistantHoverChanged;
                OnDistantHoverChanged();
            }
            if (World.playerController?.HeadpatTool != null)
                World.playerController.HeadpatTool.onHeadpatModeChanged += OnHeadpatModeChanged;
            TrimVisibleNames();
        }

        /// <summary>
        /// Returns every label to the pool and unregisters its handle, and forgets the hover and
        /// naming targets, so a later OnEnable starts from an empty display.
        /// </summary>
        private void OnDisable()
        {
            if (World.lorrivex != null)
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
            if (PlayerController.hand != null)
                PlayerController.hand.onDistantHoverChanged -= OnDistantHoverChanged;
            if (World.playerController?.HeadpatTool != null)
                World.playerController.HeadpatTool.onHeadpatModeChanged -= OnHeadpatModeChanged;

            ClearActiveNames();
            _distantHoverHandle = Handle.Null;
            HideNamingField();
        }

        /// <summary>
        /// Destroys the pooled and active label objects, which were instantiated under
        /// nameContainer or at the scene root rather than under this component.
        /// </summary>
        private void OnDestroy()
        {
            namingField?.onSubmit.RemoveListener(OnNamingSubmitted);
            DestroyLabelObjects();
        }

        /// <summary>
        /// Walks the list backward because RemoveActiveNameAt can remove the current entry during
        /// the loop.
        /// </summary>
        private void LateUpdate()
        {
            TrimVisibleNames();
            Camera activeCamera = ActiveCamera;
            FakeLORRIVEXManager fakeSource = World.fakeLORRIVEXManager;

            for (int i = _activeNames.Count - 1; i >= 0; i--)
            {
                ActiveName activeName = _activeNames[i];
                // Drops entries whose name was cleared, whose handle is no longer valid, or whose
                // label object was destroyed.
                if (!TryGetName(activeName.handle, out _)
                    || World.lorrivex == null
                    || !World.lorrivex.IsHandleValid(activeName.handle)
                    || activeName.labelRoot == null)
                {
                    RemoveActiveNameAt(i);
                    continue;
                }

                Vector3 worldPosition;
                // With no position from the fake manager, the label is hidden but keeps its entry,
                // so it shows again once a position is available.
                if (fakeSource == null || !fakeSource.TryGetPosition(activeName.handle.stableIndex, out worldPosition))
                {
                    activeName.labelRoot.gameObject.SetActive(false);
                    continue;
                }

                if (!UpdateLabelDistance(activeName, worldPosition, activeCamera))
                    continue;

                // The offset is added in world space before projection, so with the default
                // Vector3.up the label sits one unit above the instance.
                PositionNameLabel(activeName.labelRoot, worldPosition + nameOffset, activeCamera);
            }
        }

        /// <summary>
        /// Returns whether the label should be positioned. With maxLabelDistance 50, a distance of
        /// 25 shows the label scaled by labelScaling.Evaluate(0.5), while a distance of 60 hides it
        /// and returns false. With no camera, the label is shown at scale 1.
        /// </summary>
        private bool UpdateLabelDistance(ActiveName activeName, Vector3 worldPosition, Camera activeCamera)
        {
            if (activeCamera == null)
            {
                activeName.labelRoot.gameObject.SetActive(true);
                activeName.labelRoot.localScale = Vector3.one;
                return true;
            }

            float distance = Vector3.Distance(activeCamera.transform.position, worldPosition);
            if (distance > maxLabelDistance)
            {
                activeName.labelRoot.gameObject.SetActive(false);
                return false;
            }

            activeName.labelRoot.gameObject.SetActive(true);
            float normalizedDistance = maxLabelDistance > 0f ? distance / maxLabelDistance : 0f;
            float scale = labelScaling != null ? labelScaling.Evaluate(normalizedDistance) : 1f;
            activeName.labelRoot.localScale = Vector3.one * scale;
            return true;
        }

        /// <summary>
        /// On a screen-space canvas, the world point is projected to the screen and then into the
        /// parent rect's local space to set anchoredPosition. A world-space canvas, or a missing
        /// canvas, parent or camera, places the label at the world point instead, rotated along the
        /// direction from camera to label using the camera's up vector.
        /// </summary>
        private static void PositionNameLabel(RectTransform labelRoot, Vector3 worldPosition, Camera activeCamera)
        {
            Canvas canvas = labelRoot.GetComponentInParent<Canvas>();
            RectTransform parentRect = labelRoot.parent as RectTransform;
            if (canvas != null
                && canvas.renderMode != RenderMode.WorldSpace
                && parentRect != null
                && activeCamera != null)
            {
                Vector3 screenPoint = activeCamera.WorldToScreenPoint(worldPosition);
                // A negative z means the point is behind the camera, where the projected screen
                // point would be mirrored onto the view.
                if (screenPoint.z < 0f)
                {
                    labelRoot.gameObject.SetActive(false);
                    return;
                }

                // Overlay canvases need a null camera for the conversion; ScreenSpaceCamera
                // canvases use their own worldCamera.
                Camera eventCamera = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect, screenPoint, eventCamera, out Vector2 localPoint))
                {
                    labelRoot.anchoredPosition = localPoint;
                    labelRoot.localRotation = Quaternion.identity;
                    return;
                }
            }

            // Also reached when the screen-space conversion fails.
            labelRoot.position = worldPosition;
            if (activeCamera != null)
                labelRoot.rotation = Tools.SafeLookRotation(worldPosition - activeCamera.transform.position, activeCamera.transform.up);
        }

        #endregion

        #region Names

        /// <summary>
        /// Returns false for a null handle, a missing entry or a stored empty string.
        /// </summary>
        public bool TryGetName(Handle handle, out string name)
        {
            if (handle.isNull)
            {
                name = null;
                return false;
            }

            return _names.TryGetValue(handle.stableIndex, out name) && !string.IsNullOrEmpty(name);
        }

        /// <summary>
        /// Refuses invalid handles, then trims the name: "  Bo " is stored as "Bo", while "   "
        /// removes the entry and its label. It returns true in both cases. A new name appears at
        /// once only if the instance is the current hover target. If the handle is the naming
        /// target, the field is rewritten with the trimmed text.
        /// </summary>
        public bool SetName(Handle handle, string name)
        {
            if (World.lorrivex == null || handle.isNull || !World.lorrivex.IsHandleValid(handle))
                return false;

            string normalized = name?.Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                _names.Remove(handle.stableIndex);
                RemoveActiveName(handle);
            }
            else
            {
                _names[handle.stableIndex] = normalized;
                if (_distantHoverHandle == handle)
                    AddActiveName(handle);
            }

            if (_namingHandle == handle && namingField != null)
                namingField.text = normalized ?? string.Empty;

            return true;
        }

        #endregion

        #region World Serialization

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null)
                return;
            // Hands the save and load coroutines for this section to the serializer, with this
            // component as owner.
            serializer.Register(
                WorldSerializationSectionId,
                this,
                110,
                SaveWorldSerialization,
                LoadWorldSerialization);
        }

        /// <summary>
        /// Writes the "NAM" magic, an Int32 count, then for each entry a UInt16 stable index, an
        /// Int32 byte length and the UTF-8 bytes. Only names whose handle is still valid are
        /// written. leaveOpen keeps the shared stream usable after the writer is disposed.
        /// </summary>
        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanWrite)
                throw new System.ArgumentException("A writable stream is required.", nameof(stream));

            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.WriteSerializationMagic(writer, (byte)'N', (byte)'A', (byte)'M');
                // Filters into a list first so the count written matches the number of entries
                // that follow.
                var saved = new List<KeyValuePair<ushort, string>>();
                foreach (KeyValuePair<ushort, string> pair in _names)
                    if (World.lorrivex && World.lorrivex.IsHandleValid(new Handle { stableIndex = pair.Key }))
                        saved.Add(pair);
                writer.Write(saved.Count);
                foreach (KeyValuePair<ushort, string> pair in saved)
                {
                    writer.Write(pair.Key);
                    byte[] nameBytes = Encoding.UTF8.GetBytes(pair.Value ?? string.Empty);
                    writer.Write(nameBytes.Length);
                    writer.Write(nameBytes);
                }
            }

            yield break;
        }

        /// <summary>
        /// Reads the layout SaveWorldSerialization writes. Any bad count, index, length, invalid
        /// handle, empty name or duplicate throws InvalidDataException. _names is cleared before
        /// the entries are read.
        /// </summary>
        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanRead)
                throw new System.ArgumentException("A readable stream is required.", nameof(stream));

            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.ReadSerializationMagic(reader, stream, (byte)'N', (byte)'A', (byte)'M', "LORRIVEX names section");

                int count = reader.ReadInt32();
                // The count must lie in 0..65535, the range a UInt16 key allows.
                if (count < 0 || count > ushort.MaxValue)
                    throw new InvalidDataException("LORRIVEX names section contains an invalid name count.");

                _names.Clear();
                for (int i = 0; i < count; i++)
                {
                    ushort stableIndex = reader.ReadUInt16();
                    int nameLength = reader.ReadInt32();
                    // A stable index of ushort.MaxValue is rejected, and the length must fit
                    // within the bytes left in the stream before ReadBytes runs.
                    if (stableIndex == ushort.MaxValue || nameLength < 0
                        || nameLength > stream.Length - stream.Position)
                        throw new InvalidDataException("LORRIVEX names section contains invalid name data.");

                    // Trimmed as SetName does, so a whitespace-only name counts as empty and is
                    // rejected.
                    string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength)).Trim();
                    Handle handle = new Handle { stableIndex = stableIndex };
                    if (!World.lorrivex
                        || !World.lorrivex.IsHandleValid(handle)
                        || string.IsNullOrEmpty(name)
                        || !_names.TryAdd(stableIndex, name))
                        throw new InvalidDataException("LORRIVEX names section contains an invalid or duplicate name.");
                }

                // Labels showing names from before the load are dropped; a later hover change adds
                // them again.
                ClearActiveNames();
            }

            yield break;
        }

        #endregion

        #region Name Display

        /// <summary>
        /// Clears the hover target first, so losing the hover leaves it Null. Only a named instance
        /// gets a label. Labels are not removed when the hover ends; they stay until removed,
        /// trimmed or evicted as the farthest.
        /// </summary>
        private void OnDistantHoverChanged()
        {
            HandService hand = PlayerController.hand;
            _distantHoverHandle = Handle.Null;
            if (hand == null || !hand.TryGetDistantHoverHandle(out Handle handle, out _, out _, null))
                return;

            _distantHoverHandle = handle;
            if (TryGetName(_distantHoverHandle, out _))
                AddActiveName(_distantHoverHandle);
        }

        private void OnHeadpatModeChanged(bool active)
        {
            if (active)
                ShowNamingField();
            else
                HideNamingField();
        }

        /// <summary>
        /// Submits that arrive with no naming target are ignored.
        /// </summary>
        private void OnNamingSubmitted(string submittedName)
        {
            if (_namingHandle.isNull)
                return;
            SetName(_namingHandle, submittedName);
        }

        /// <summary>
        /// The target is whatever sits in carry slot 0, and it must be a valid LORRIVEX instance.
        /// The field is prefilled with that instance's current name, or left blank.
        /// </summary>
        private void ShowNamingField()
        {
            if (namingField == null)
                return;

            if (!TryGetHandCarriedHandle(out Handle handle))
            {
                HideNamingField();
                return;
            }

            _namingHandle = handle;
            namingField.text = TryGetName(handle, out string name) ? name : string.Empty;
            SetNamingFieldVisible(true);
        }

        private void HideNamingField()
        {
            _namingHandle = Handle.Null;
            SetNamingFieldVisible(false);
        }

        private void SetNamingFieldVisible(bool visible)
        {
            namingFieldContainer?.SetActive(visible);
        }

        /// <summary>
        /// Succeeds only when carry slot 0 holds a LORRIVEXInstance assignment whose handle is
        /// non-null and still valid.
        /// </summary>
        private bool TryGetHandCarriedHandle(out Handle handle)
        {
            handle = Handle.Null;
            HandService hand = PlayerController.hand;
            if (hand == null || !hand.TryGetWorldCarryAssignment(0, out HandService.WorldCarryAssignment assignment)
                || assignment.kind != HandService.WorldCarryKind.LORRIVEXInstance)
                return false;

            handle = assignment.handle;
            return !handle.isNull && World.lorrivex != null && World.lorrivex.IsHandleValid(handle);
        }

        /// <summary>
        /// A handle that already has a label only gets its text refreshed. Otherwise, at the cap,
        /// the farthest labels are evicted: with a cap of 3 and three shown, a new hover removes
        /// the one farthest from the camera. The last pooled label is then taken and its handle
        /// registered with the fake manager so LateUpdate can read positions.
        /// </summary>
        private void AddActiveName(Handle handle)
        {
            if (!TryGetName(handle, out string name) || maxVisibleNames <= 0)
                return;

            for (int i = 0; i < _activeNames.Count; i++)
            {
                if (_activeNames[i].handle != handle)
                    continue;

                TMP_Text label = GetLabel(_activeNames[i].labelRoot);
                if (label != null)
                    label.text = name;
                return;
            }

            FakeLORRIVEXManager fakeSource = World.fakeLORRIVEXManager;
            if (fakeSource == null)
                return;

            while (_activeNames.Count >= maxVisibleNames)
            {
                int farthestIndex = FindFarthestActiveName();
                // Reached only if the list were empty, which the cap check above rules out while
                // maxVisibleNames is positive.
                if (farthestIndex < 0)
                    return;
                RemoveActiveNameAt(farthestIndex);
            }

            // The pool can be empty when the prefab failed to instantiate; in that case the handle
            // is not registered.
            if (_labelPool.Count == 0 || !fakeSource.RegisterHandle(handle))
                return;

            int lastPooledIndex = _labelPool.Count - 1;
            ActiveName activeName = _labelPool[lastPooledIndex];
            _labelPool.RemoveAt(lastPooledIndex);

            TMP_Text assignedLabel = GetLabel(activeName.labelRoot);
            if (assignedLabel == null)
            {
                // Undoes the registration so the fake manager does not keep a handle with no
                // label.
                fakeSource.UnregisterHandle(handle);
                ReturnLabelToPool(activeName);
                return;
            }

            activeName.handle = handle;
            assignedLabel.text = name;
            assignedLabel.enabled = true;
            activeName.labelRoot.localScale = Vector3.one;
            // Parked off screen until LateUpdate places it, so it is not drawn for a frame at a
            // stale position.
            MoveLabelOffscreen(activeName.labelRoot);
            activeName.labelRoot.gameObject.SetActive(true);
            assignedLabel.gameObject.SetActive(true);
            _activeNames.Add(activeName);
            TrimVisibleNames();
        }

        /// <summary>
        /// Counts active and pooled labels together, and stops when creation fails so a missing or
        /// malformed prefab cannot loop forever.
        /// </summary>
        private void EnsureLabelPoolSize()
        {
            while (_activeNames.Count + _labelPool.Count < Mathf.Max(0, maxVisibleNames))
            {
                ActiveName pooledName = CreatePooledLabel();
                if (pooledName == null)
                    return;
                _labelPool.Add(pooledName);
            }
        }

        /// <summary>
        /// Requires the prefab layout root → first child → first child holding a TMP_Text, the same
        /// path GetLabel follows. raycastTarget is turned off so labels do not take pointer hits.
        /// The label is returned inactive and off screen.
        /// </summary>
        private ActiveName CreatePooledLabel()
        {
            if (namePrefab == null)
            {
                Debug.LogWarning(
                    $"[{nameof(LORRIVEXNames)}] A name prefab is required to display LORRIVEX names.",
                    this);
                return null;
            }

            GameObject labelInstance = nameContainer != null
                ? Instantiate(namePrefab, nameContainer)
                : Instantiate(namePrefab);
            if (!(labelInstance.transform is RectTransform labelRoot)
                || labelRoot.childCount == 0
                || labelRoot.GetChild(0).childCount == 0)
            {
                Debug.LogWarning(
                    $"[{nameof(LORRIVEXNames)}] The name prefab must have a RectTransform root whose first direct grandchild contains a TMP_Text.",
                    this);
                Destroy(labelInstance);
                return null;
            }

            TMP_Text label = GetLabel(labelRoot);
            if (label == null)
            {
                Debug.LogWarning(
                    $"[{nameof(LORRIVEXNames)}] The name prefab's first direct grandchild must contain a TMP_Text.",
                    this);
                Destroy(labelInstance);
                return null;
            }

            // The text object and component are enabled while only the root is deactivated, so
            // reactivating the root later shows the text.
            labelInstance.SetActive(true);
            label.gameObject.SetActive(true);
            label.enabled = true;
            label.raycastTarget = false;
            labelRoot.localScale = Vector3.one;
            MoveLabelOffscreen(labelRoot);
            labelInstance.SetActive(false);

            return new ActiveName { labelRoot = labelRoot };
        }

        /// <summary>
        /// Walks backward because RemoveActiveNameAt shifts later entries.
        /// </summary>
        private void RemoveActiveName(Handle handle)
        {
            for (int i = _activeNames.Count - 1; i >= 0; i--)
            {
                if (_activeNames[i].handle == handle)
                    RemoveActiveNameAt(i);
            }
        }

        private void RemoveActiveNameAt(int index)
        {
            ActiveName activeName = _activeNames[index];
            _activeNames.RemoveAt(index);
            // Pairs with RegisterHandle in AddActiveName.
            World.fakeLORRIVEXManager?.UnregisterHandle(activeName.handle);
            ReturnLabelToPool(activeName);
        }

        private void ClearActiveNames()
        {
            while (_activeNames.Count > 0)
                RemoveActiveNameAt(_activeNames.Count - 1);
        }

        /// <summary>
        /// A label whose object was destroyed is dropped instead of pooled. Otherwise it is
        /// cleared, reset to scale 1, parked off screen and deactivated.
        /// </summary>
        private void ReturnLabelToPool(ActiveName activeName)
        {
            if (activeName.labelRoot == null)
                return;

            activeName.handle = Handle.Null;
            TMP_Text label = GetLabel(activeName.labelRoot);
            if (label != null)
                label.text = string.Empty;
            activeName.labelRoot.localScale = Vector3.one;
            MoveLabelOffscreen(activeName.labelRoot);
            activeName.labelRoot.gameObject.SetActive(false);
            _labelPool.Add(activeName);
        }

        private void DestroyLabelObjects()
        {
            DestroyLabels(_activeNames);
            DestroyLabels(_labelPool);
            _activeNames.Clear();
            _labelPool.Clear();
        }

        private static void DestroyLabels(List<ActiveName> labels)
        {
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                if (labels[i].labelRoot != null)
                    Destroy(labels[i].labelRoot.gameObject);
            }
        }

        /// <summary>
        /// Follows the fixed layout root → first child → first child, and returns null if any link
        /// is missing.
        /// </summary>
        private static TMP_Text GetLabel(RectTransform labelRoot)
        {
            if (labelRoot == null || labelRoot.childCount == 0)
                return null;

            Transform labelFrame = labelRoot.GetChild(0);
            return labelFrame.childCount > 0 ? labelFrame.GetChild(0).GetComponent<TMP_Text>() : null;
        }

        /// <summary>
        /// A point far outside any ordinary screen or view, used to park labels that are not in
        /// use.
        /// </summary>
        private static readonly Vector3 OffscreenLabelPosition = new Vector3(-10000f, -10000f, 0f);

        private static void MoveLabelOffscreen(RectTransform labelRoot)
        {
            Canvas canvas = labelRoot.GetComponentInParent<Canvas>();
            RectTransform parentRect = labelRoot.parent as RectTransform;
            if (canvas != null && canvas.renderMode != RenderMode.WorldSpace && parentRect != null)
            {
                labelRoot.anchoredPosition = new Vector2(
                    OffscreenLabelPosition.x,
                    OffscreenLabelPosition.y);
                labelRoot.localRotation = Quaternion.identity;
                return;
            }

            labelRoot.position = OffscreenLabelPosition;
        }

        /// <summary>
        /// FindFarthestActiveName returns -1 only for an empty list, which this loop never passes,
        /// because the count must exceed a cap of at least 0.
        /// </summary>
        private void TrimVisibleNames()
        {
            while (_activeNames.Count > Mathf.Max(0, maxVisibleNames))
                RemoveActiveNameAt(FindFarthestActiveName());
        }

        /// <summary>
        /// Prefers the farthest label that has a known position, measured by squared distance from
        /// the camera, or from the origin when there is no camera. Labels without a position are
        /// chosen only when none has one; then the first such label is returned. For squared
        /// distances 4 and 9, the label at 9 is chosen.
        /// </summary>
        private int FindFarthestActiveName()
        {
            Camera activeCamera = ActiveCamera;
            Vector3 cameraPosition = activeCamera != null ? activeCamera.transform.position : Vector3.zero;
            int farthestIndex = -1;
            int firstInvalidIndex = -1;
            float maxDistanceSqr = float.NegativeInfinity;

            for (int i = 0; i < _activeNames.Count; i++)
            {
                if (!GetActiveNamePosition(_activeNames[i].handle, out Vector3 position))
                {
                    if (firstInvalidIndex < 0)
                        firstInvalidIndex = i;
                    continue;
                }

                float distanceSqr = (position - cameraPosition).sqrMagnitude;
                // Using <= keeps the earlier entry when two distances tie.
                if (distanceSqr <= maxDistanceSqr)
                    continue;

                maxDistanceSqr = distanceSqr;
                farthestIndex = i;
            }

            return farthestIndex >= 0 ? farthestIndex : firstInvalidIndex;
        }

        private bool GetActiveNamePosition(Handle handle, out Vector3 position)
        {
            if (World.fakeLORRIVEXManager != null
                && World.fakeLORRIVEXManager.TryGetPosition(handle.stableIndex, out position))
                return true;

            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Drops the deleted instance's name and label, and clears it as hover or naming target, so
        /// no state outlives the handle.
        /// </summary>
        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            if (handle.isNull)
                return;

            _names.Remove(handle.stableIndex);
            RemoveActiveName(handle);
            if (_distantHoverHandle == handle)
                _distantHoverHandle = Handle.Null;
            if (_namingHandle == handle)
                HideNamingField();
        }

        /// <summary>
        /// A class rather than a struct, so the same object can move between _activeNames and
        /// _labelPool and be changed in place; handle is Null while the object is pooled.
        /// </summary>
        private sealed class ActiveName
        {
            public Handle handle;
            public RectTransform labelRoot;
        }

        #endregion
    }
}
