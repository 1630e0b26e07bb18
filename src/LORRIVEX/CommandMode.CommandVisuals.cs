/*
 * Handles command-mode highlighting. UpdateHoverOutline casts the camera's forward ray up to the
 * reach distance, records the hovered rigid, station box and build plan, and sends outline groups
 * to the shared OutlineManager. Hover, selection and primary-target outlines live in separate
 * renderer lists. After a hover change, UpdateHoverOutline rebuilds the selection outline so the
 * hovered rigid is left out of it. SuppressHover lets a caller hide hover on the current rigid
 * until the ray moves off it, and DrawHud draws a quad marker whose material depends on the
 * HudKind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Colors, materials and reach are fixed at construction. The only later state is the hover
    /// snapshot and the renderer groups last sent to the outline manager.
    /// </summary>
    public sealed class CommandVisuals
    {
        /// <summary>
        /// Each value maps to one HUD material in DrawHud. Any value outside these six draws
        /// nothing.
        /// </summary>
        public enum HudKind
        {
            Dropoff,
            Goto,
            Construction,
            Attack,
            Pickup,
            Locked,
        }

        /// <summary>
        /// Sets the group and color an entry joins in RefreshPrimaryOutline: Primary uses the
        /// pickup hover color, Dropoff the selection color, and Construction the construction
        /// color.
        /// </summary>
        public enum PrimaryOutlineKind
        {
            Primary,
            Dropoff,
            Construction,
        }

        /// <summary>
        /// Pairs a transform whose child renderers get outlined with the group they join. A null
        /// target is skipped.
        /// </summary>
        public readonly struct PrimaryOutlineEntry
        {
            public readonly Transform target;
            public readonly PrimaryOutlineKind kind;

            public PrimaryOutlineEntry(Transform target, PrimaryOutlineKind kind)
            {
                this.target = target;
                this.kind = kind;
            }
        }

        /// <summary>
        /// Supplies the origin and direction of every hover ray and is the only camera DrawHud
        /// renders to.
        /// </summary>
        private readonly Camera _camera;
        private readonly float _commandReachDistance;
        private readonly Mesh _quadMesh;
        private readonly Material _dropoffHudMaterial;
        private readonly Material _gotoHudMaterial;
        private readonly Material _constructionHudMaterial;
        private readonly Material _attackHudMaterial;
        private readonly Material _pickupHudMaterial;
        private readonly Material _lockedHudMaterial;
        private readonly Color _pickupHoverColor;
        private readonly Color _selectionColor;
        private readonly Color _constructionColor;
        private readonly GameObject _owner;
        private readonly List<Renderer> _hoverRenderers = new List<Renderer>();
        private readonly List<Renderer> _primaryRenderers = new List<Renderer>();
        /// <summary>
        /// Each list keeps its group in insertion order for the outline manager. The matching set
        /// rejects a renderer already added, so a renderer shared by two targets is listed only
        /// once per group.
        /// </summary>
        private readonly HashSet<Renderer> _primaryRendererSet = new HashSet<Renderer>();
        private readonly List<Renderer> _primaryDropoffRenderers = new List<Renderer>();
        private readonly HashSet<Renderer> _primaryDropoffRendererSet = new HashSet<Renderer>();
        private readonly List<Renderer> _constructionRenderers = new List<Renderer>();
        private readonly HashSet<Renderer> _constructionRendererSet = new HashSet<Renderer>();
        private readonly List<Renderer> _selectedRenderers = new List<Renderer>();
        private readonly HashSet<Renderer> _selectedRendererSet = new HashSet<Renderer>();
        /// <summary>
        /// Shared buffer that GetComponentsInChildren fills for one target at a time. It is cleared
        /// before each use.
        /// </summary>
        private readonly List<Renderer> _scratchRenderers = new List<Renderer>();
        private int? _hoveredRigidId;
        private int? _hoveredBoxId;
        /// <summary>
        /// Rigid id whose hover is hidden. It is kept while the ray stays on that rigid or on a
        /// station, and dropped when the ray hits another rigid or nothing usable.
        /// </summary>
        private int? _suppressedHoverRigidId;
        private RigidTransform _hoveredRigid;
        private BuildPlanManager.BuildPlan _hoveredBuildPlan;
        /// <summary>
        /// True when the hovered rigid is also selected. This switches its outline to a brightened
        /// selection tint at double thickness.
        /// </summary>
        private bool _hoverUsesSelectionColor;
        /// <summary>
        /// Raised only when UpdateHoverOutline finds the hover state changed. It fires after the
        /// new values are stored and before the hover outline is rebuilt.
        /// </summary>
        public event System.Action onHoverChanged;

        public CommandVisuals(GameObject owner, Camera camera, float commandReachDistance, Mesh quadMesh,
            Material dropoffHudMaterial, Material gotoHudMaterial, Material constructionHudMaterial,
            Material attackHudMaterial, Material pickupHudMaterial, Material lockedHudMaterial,
            Color pickupHoverColor, Color selectionColor, Color constructionColor)
        {
            _owner = owner;
            _camera = camera;
            _commandReachDistance = commandReachDistance;
            _quadMesh = quadMesh;
            _dropoffHudMaterial = dropoffHudMaterial;
            _gotoHudMaterial = gotoHudMaterial;
            _constructionHudMaterial = constructionHudMaterial;
            _attackHudMaterial = attackHudMaterial;
            _pickupHudMaterial = pickupHudMaterial;
            _lockedHudMaterial = lockedHudMaterial;
            _pickupHoverColor = pickupHoverColor;
            _selectionColor = selectionColor;
            _constructionColor = constructionColor;
        }

        public int? HoveredRigidId => _hoveredRigidId;
        public int? HoveredBoxId => _hoveredBoxId;
        public RigidTransform HoveredRigid => _hoveredRigid;
        public BuildPlanManager.BuildPlan HoveredBuildPlan => _hoveredBuildPlan;

        /// <summary>
        /// Takes effect only when the given rigid is the one currently hovered, compared by
        /// reference. UpdateHoverOutline then ignores hits on that id until the ray leaves it.
        /// </summary>
        public void SuppressHover(RigidTransform rigid)
        {
            if (_hoveredRigidId.HasValue && ReferenceEquals(_hoveredRigid, rigid))
                _suppressedHoverRigidId = _hoveredRigidId.Value;
        }

        public void UpdateHoverOutline(ICollection<RigidTransform> selectedRigids)
        {
            if (_camera == null || World.Instance == null)
                return;

            int? nextHoverRigidId = null;
            int? nextHoverBoxId = null;
            Transform nextHoverTarget = null;
            bool nextUsesSelection = false;
            RigidTransform nextHoveredRigid = null;
            BuildPlanManager.BuildPlan nextHoveredBuildPlan = null;

            // The build plan is looked up separately from the raycast, so a plan can be hovered
            // alongside a rigid or box. It stays null without a manager.
            if (World.buildPlanManager != null)
                World.buildPlanManager.GetBuildPlan(_camera.transform.position, _camera.transform.forward, _commandReachDistance, out nextHoveredBuildPlan);

            bool hasHit = World.Raycast(_camera.transform.position, _camera.transform.forward, _commandReachDistance, out World.HitInfo hit,
                CPUCollisionMask.DEFAULT | CPUCollisionMask.LORRIVEX_STATION);

            // A station hit counts only if the box manager confirms a station for that box id.
            // Otherwise it falls through to the rigid check or the else branch.
            if (hasHit &&
                hit.cpuCollisionType == CPUCollisionType.LORRIVEX_STATION &&
                hit.boxId.HasValue &&
                World.box3DManager != null &&
                World.box3DManager.TryGetStation(hit.boxId.Value, out _))
            {
                nextHoverBoxId = hit.boxId;
            }
            else if (hasHit && hit.rigidId.HasValue)
            {
                // A hit on the suppressed rigid yields no hover, while a hit on any other rigid
                // lifts the suppression.
                if (!_suppressedHoverRigidId.HasValue || hit.rigidId.Value != _suppressedHoverRigidId.Value)
                {
                    _suppressedHoverRigidId = null;

                    RigidTransform hoveredRigid = RigidTransform.TryGetById(hit.rigidId.Value, out RigidTransform rigid) ? rigid : null;
                    // Rigids that are missing, lack a transform, or have a Blank command shape are
                    // not hoverable.
                    if (hoveredRigid != null && hoveredRigid.transform != null && hoveredRigid.CommandShape != LORRIVEXPickupBehavior.CommandShape.Blank)
                    {
                        nextHoverRigidId = hit.rigidId.Value;
                        nextHoverTarget = hoveredRigid.transform;
                        nextHoveredRigid = hoveredRigid;
                        // Membership in the caller's collection decides the selection tint; its
                        // cost depends on the collection type passed in.
                        nextUsesSelection = selectedRigids.Contains(hoveredRigid);
                    }
                }
            }
            else
            {
                // No hit, or a hit with neither a station nor a rigid id, lifts the suppression.
                _suppressedHoverRigidId = null;
            }

            // When all four values match, there is no event and no outline call. The build plan is
            // compared by reference.
            if (nextHoverRigidId == _hoveredRigidId && nextHoverBoxId == _hoveredBoxId && nextHoveredBuildPlan == _hoveredBuildPlan && nextUsesSelection == _hoverUsesSelectionColor)
                return;

            _hoveredRigidId = nextHoverRigidId;
            _hoveredBoxId = nextHoverBoxId;
            _hoveredRigid = nextHoveredRigid;
            _hoveredBuildPlan = nextHoveredBuildPlan;
            _hoverUsesSelectionColor = nextUsesSelection;
            onHoverChanged?.Invoke();
            _hoverRenderers.Clear();

            Color? outlineColor = null;
            float outlineThicknessScale = 1f;
            // With no rigid target, the hover list stays empty and outlineColor stays null, so a
            // box-only or plan-only hover sends an empty group with no color.
            if (nextHoverTarget != null)
            {
                nextHoverTarget.GetComponentsInChildren(_hoverRenderers);
                // Adding half white raises every channel by 0.5, alpha included. For example, a
                // selection color of (0.2, 0.4, 1, 1) becomes (0.7, 0.9, 1.5, 1.5).
                outlineColor = nextUsesSelection
                    ? _selectionColor + Color.white * 0.5f
                    : _pickupHoverColor + Color.white * 0.5f;
                outlineThicknessScale = nextUsesSelection ? 2f : 1f;
            }

            // Without an outline manager, the stored hover still updates but nothing is sent.
            var manager = OutlineManager.Instance;
            if (manager == null)
                return;

            manager.SetRendererGroupOutline(_hoverRenderers, outlineColor, outlineThicknessScale);
            RefreshSelectionOutline(selectedRigids);
        }

        /// <summary>
        /// Collects renderers of every selected rigid except the hovered one, so that rigid shows
        /// only its hover outline. Sends them as one group with the selection color, or with a null
        /// color when none remain.
        /// </summary>
        public void RefreshSelectionOutline(ICollection<RigidTransform> selectedRigids)
        {
            var manager = OutlineManager.Instance;
            if (manager == null)
                return;

            _selectedRenderers.Clear();
            _selectedRendererSet.Clear();

            foreach (var rigid in selectedRigids)
            {
                if (rigid == null || rigid.transform == null || rigid == _hoveredRigid)
                    continue;

                _scratchRenderers.Clear();
                rigid.transform.GetComponentsInChildren(_scratchRenderers);
                for (int i = 0; i < _scratchRenderers.Count; i++)
                {
                    Renderer renderer = _scratchRenderers[i];
                    // The set keeps a renderer from being listed twice when selected rigids share
                    // children.
                    if (renderer != null && _selectedRendererSet.Add(renderer))
                        _selectedRenderers.Add(renderer);
                }
            }

            manager.SetRendererGroupOutline(_selectedRenderers, _selectedRenderers.Count > 0 ? _selectionColor : (Color?)null,
                1f);
        }

        /// <summary>
        /// Splits the entries' child renderers into three groups by kind and sends each group with
        /// its own color. An empty group is sent with a null color. A renderer under entries of two
        /// different kinds joins both groups.
        /// </summary>
        public void RefreshPrimaryOutline(List<PrimaryOutlineEntry> entries)
        {
            var manager = OutlineManager.Instance;
            if (manager == null)
                return;

            _primaryRenderers.Clear();
            _primaryRendererSet.Clear();
            _primaryDropoffRenderers.Clear();
            _primaryDropoffRendererSet.Clear();
            _constructionRenderers.Clear();
            _constructionRendererSet.Clear();

            for (int i = 0; i < entries.Count; i++)
            {
                PrimaryOutlineEntry entry = entries[i];
                if (entry.target == null)
                    continue;

                _scratchRenderers.Clear();
                entry.target.GetComponentsInChildren(_scratchRenderers);

                for (int j = 0; j < _scratchRenderers.Count; j++)
                {
                    Renderer renderer = _scratchRenderers[j];
                    if (renderer == null)
                        continue;

                    if (entry.kind == PrimaryOutlineKind.Dropoff)
                    {
                        if (_primaryDropoffRendererSet.Add(renderer))
                            _primaryDropoffRenderers.Add(renderer);
                    }
                    else if (entry.kind == PrimaryOutlineKind.Construction)
                    {
                        if (_constructionRendererSet.Add(renderer))
                            _constructionRenderers.Add(renderer);
                    }
                    else if (_primaryRendererSet.Add(renderer))
                    {
                        _primaryRenderers.Add(renderer);
                    }
                }
            }

            manager.SetRendererGroupOutline(_primaryRenderers, _primaryRenderers.Count > 0 ? _pickupHoverColor : (Color?)null, 1f);
            manager.SetRendererGroupOutline(_primaryDropoffRenderers, _primaryDropoffRenderers.Count > 0 ? _selectionColor : (Color?)null, 1f);
            manager.SetRendererGroupOutline(_constructionRenderers, _constructionRenderers.Count > 0 ? _constructionColor : (Color?)null, 1f);
        }

        /// <summary>
        /// Resets the hover snapshot and every group, then sends each now-empty list to the manager
        /// with a null color. The suppressed hover id is left as it is.
        /// </summary>
        public void ClearOutline()
        {
            _hoveredRigidId = null;
            _hoveredBoxId = null;
            _hoveredRigid = null;
            _hoveredBuildPlan = null;
            _hoverUsesSelectionColor = false;
            _hoverRenderers.Clear();
            _primaryRenderers.Clear();
            _primaryRendererSet.Clear();
            _primaryDropoffRenderers.Clear();
            _primaryDropoffRendererSet.Clear();
            _constructionRenderers.Clear();
            _constructionRendererSet.Clear();
            _selectedRenderers.Clear();
            _selectedRendererSet.Clear();

            var manager = OutlineManager.Instance;
            if (manager == null)
                return;

            manager.SetRendererGroupOutline(_hoverRenderers, null, 1f);
            manager.SetRendererGroupOutline(_primaryRenderers, null, 1f);
            manager.SetRendererGroupOutline(_primaryDropoffRenderers, null, 1f);
            manager.SetRendererGroupOutline(_constructionRenderers, null, 1f);
            manager.SetRendererGroupOutline(_selectedRenderers, null, 1f);
        }

        /// <summary>
        /// Draws the chosen material on the quad at the position, with identity rotation and unit
        /// scale, on the owner's layer and for this camera only. A missing camera, mesh or material
        /// draws nothing.
        /// </summary>
        public void DrawHud(HudKind kind, Vector3 position)
        {
            if (_camera == null || _quadMesh == null)
                return;

            Material material = kind switch
            {
                HudKind.Dropoff => _dropoffHudMaterial,
                HudKind.Goto => _gotoHudMaterial,
                HudKind.Construction => _constructionHudMaterial,
                HudKind.Attack => _attackHudMaterial,
                HudKind.Pickup => _pickupHudMaterial,
                HudKind.Locked => _lockedHudMaterial,
                _ => null
            };

            if (material == null)
                return;

            Matrix4x4 matrix = Matrix4x4.TRS(position, Quaternion.identity, Vector3.one);
            Graphics.DrawMesh(_quadMesh, matrix, material, _owner.layer, _camera);
        }
    }
}
