/*
 * Registers this object as a dynamic box or capsule in World.box3DManager when enabled and removes
 * it when disabled. Each fixed step it copies the simulated pose back onto the GameObject's
 * transform, unless the body is frozen. The position and rotation getters read from the manager
 * when the shape exists and fall back to the transform otherwise, while the setters write to both.
 * Carrying freezes the body and changes its collision filter, and RestoreRuntimeState reapplies a
 * saved pose, velocity, frozen flag and carried flag in one call. _shapeId is -1 whenever no shape
 * is registered, and several mutators return early in that case.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [DisallowMultipleComponent]
    public class RigidTransform : MonoBehaviour
    {
        /// <summary>
        /// Center of the box, or the first end of the capsule, in local units. OnEnable multiplies
        /// it by lossyScale before passing it to the manager.
        /// </summary>
        [SerializeField] private Vector3 collisionCenter1 = Vector3.zero;
        [SerializeField] private Vector3 collisionCenter2 = Vector3.up;
        [SerializeField] private Vector3 collisionSize = Vector3.one;
        /// <summary>
        /// Only used for capsules. The largest absolute lossyScale component scales it, so 0.5 at
        /// scale (1, 2, -3) becomes 1.5.
        /// </summary>
        [SerializeField] private float collisionRadius = 0.5f;
        [SerializeField] private bool capsuleCollider = false;
        [SerializeField] private float carryOffset = 0.75f;
        [SerializeField] private Vector3 carryRotationOffset = Vector3.zero;
        [SerializeField] private CarryInfo handCarryInfo;
        [SerializeField] private CarryInfo holsterCarryInfo;
        [SerializeField] private LORRIVEXPickupBehavior.CommandShape commandShape;
        [SerializeField] private bool preventPlayerRunningWhileHolding;
        public RigidItemSpawn[] axeSpawnGroups = Array.Empty<RigidItemSpawn>();

        [SerializeField]
        private ConstructionMaterial selfMaterial;

        /// <summary>
        /// Holds -1 while no shape is registered. OnEnable sets it from the manager's create call,
        /// and OnDisable resets it.
        /// </summary>
        private int _shapeId = -1;
        private Handle fakeLORRIVEXHandle = Handle.Null;
        private bool frozen;
        private bool isCarried;
        /// <summary>
        /// Set while carried, so that dropping the item knows to put the filter back to the DEFAULT
        /// mask on both sides.
        /// </summary>
        private bool hasOriginalFilter;

        public int id => _shapeId;
        public Handle FakeLORRIVEXHandle => fakeLORRIVEXHandle;
        public CarryInfo HandCarryInfo => handCarryInfo;
        public CarryInfo HolsterCarryInfo => holsterCarryInfo;
        public float CarryOffset => carryOffset;
        public Vector3 CarryRotationOffset => carryRotationOffset;
        public LORRIVEXPickupBehavior.CommandShape CommandShape => commandShape;
        public bool PreventPlayerRunningWhileHolding => preventPlayerRunningWhileHolding;
        public bool IsCarried => isCarried;
        public bool IsFrozen => frozen;
        /// <summary>
        /// Reads as zero when the manager is missing or does not know this id, for example while
        /// disabled.
        /// </summary>
        public Vector3 LinearVelocity => World.box3DManager != null && World.box3DManager.TryGetBoxVelocity(_shapeId, out Vector3 velocity)
            ? velocity
            : Vector3.zero;
        public ConstructionMaterial SelfMaterial => selfMaterial;

        public event Action onGrabbed;

        public Vector3 position
        {
            // Falls back to the GameObject transform when the manager is absent or holds no shape
            // under _shapeId.
            get => World.box3DManager != null && World.box3DManager.TryGetBoxTransform(_shapeId, out var position, out _)
                ? position
                : transform.position;
            set => SetPosition(value);
        }

        public Quaternion rotation
        {
            get => World.box3DManager != null && World.box3DManager.TryGetBoxTransform(_shapeId, out _, out var rotation)
                ? rotation
                : transform.rotation;
            set => SetRotation(value);
        }

        /// <summary>
        /// Leaves rigid null and returns false when no manager exists.
        /// </summary>
        public static bool TryGetById(int id, out RigidTransform rigid)
        {
            rigid = null;
            return World.box3DManager != null && World.box3DManager.TryGetRigid(id, out rigid);
        }

        /// <summary>
        /// Keeps the body's current rotation and replaces only its position. The transform is
        /// written even when no body exists.
        /// </summary>
        public void SetPosition(Vector3 value)
        {
            if (World.box3DManager != null && World.box3DManager.TryGetBoxTransform(_shapeId, out _, out var rotation))
            {
                World.box3DManager.SetBoxTransform(_shapeId, value, rotation);
            }

            transform.position = value;
        }

        public void SetFakeLORRIVEXHandle(Handle handle)
        {
            fakeLORRIVEXHandle = handle;
        }

        public void SetRotation(Quaternion value)
        {
            if (World.box3DManager != null && World.box3DManager.TryGetBoxTransform(_shapeId, out var position, out _))
            {
                World.box3DManager.SetBoxTransform(_shapeId, position, value);
            }

            transform.rotation = value;
        }

        /// <summary>
        /// Repeated calls with the same value are ignored, and so are calls made before a shape
        /// exists. Freezing also clears both velocities.
        /// </summary>
        public void SetFrozen(bool value)
        {
            if (frozen == value || _shapeId < 0)
            {
                return;
            }

            frozen = value;
            World.box3DManager?.SetBoxType(_shapeId, frozen);
            if (frozen)
            {
                ZeroVelocities();
            }
        }

        public void ZeroVelocities()
        {
            World.box3DManager?.ZeroBoxVelocities(_shapeId);
        }

        public void SetLinearVelocity(Vector3 velocity)
        {
            World.box3DManager?.SetBoxVelocity(_shapeId, velocity);
        }

        /// <summary>
        /// The steps run in order: update the flag, raise onGrabbed (pick-up only), freeze or
        /// unfreeze, then set the filter. Pick-up sets the filter's second mask to 0 and zeroes
        /// velocity. Dropping only unfreezes, through SetFrozen(false), and restores the DEFAULT
        /// mask on both sides, so the body starts from rest.
        /// </summary>
        public void SetCarriedState(bool carried)
        {
            if (isCarried == carried || _shapeId < 0)
            {
                return;
            }

            isCarried = carried;
            if (carried)
                this.NotifyGrabbed();
            SetFrozen(carried);

            ulong defaultMask = Box3DManager.GetMaskBits(CPUCollisionMask.DEFAULT);
            if (carried)
            {
                hasOriginalFilter = true;
                World.box3DManager?.SetBoxFilter(_shapeId, defaultMask, 0UL);
                ZeroVelocities();
                return;
            }

            if (hasOriginalFilter)
            {
                World.box3DManager?.SetBoxFilter(_shapeId, defaultMask, defaultMask);
            }
        }

        public void NotifyGrabbed()
        {
            onGrabbed?.Invoke();
        }

        /// <summary>
        /// Being carried forces the frozen state. For example, restoredFrozen false with
        /// restoredCarried true leaves frozen true, zeroes velocity and ignores restoredVelocity.
        /// Unlike SetCarriedState, it writes the filter every time and never raises onGrabbed.
        /// </summary>
        public void RestoreRuntimeState(
            Vector3 restoredPosition,
            Quaternion restoredRotation,
            Vector3 restoredVelocity,
            bool restoredFrozen,
            bool restoredCarried)
        {
            if (_shapeId < 0)
            {
                return;
            }

            World.box3DManager?.SetBoxTransform(_shapeId, restoredPosition, restoredRotation);
            transform.SetPositionAndRotation(restoredPosition, restoredRotation);

            isCarried = restoredCarried;
            frozen = restoredFrozen || restoredCarried;
            hasOriginalFilter = restoredCarried;
            World.box3DManager?.SetBoxType(_shapeId, frozen);

            ulong defaultMask = Box3DManager.GetMaskBits(CPUCollisionMask.DEFAULT);
            // A carried body gets 0 as its second mask, matching SetCarriedState. Any other body
            // gets DEFAULT on both sides.
            World.box3DManager?.SetBoxFilter(_shapeId, defaultMask, restoredCarried ? 0UL : defaultMask);

            if (frozen)
            {
                ZeroVelocities();
            }
            else
            {
                SetLinearVelocity(restoredVelocity);
            }
        }

        /// <summary>
        /// Creates the shape at the transform's current pose. Sizes are baked with the lossyScale
        /// at this moment, so a later scale change only takes effect after the component is
        /// disabled and enabled again.
        /// </summary>
        private void OnEnable()
        {
            if (World.box3DManager == null)
            {
                _shapeId = -1;
                return;
            }

            Vector3 lossyScale = transform.lossyScale;
            if (capsuleCollider)
            {
                Vector3 offsetCenter1 = Vector3.Scale(collisionCenter1, lossyScale);
                Vector3 offsetCenter2 = Vector3.Scale(collisionCenter2, lossyScale);
                // Uses the largest absolute axis scale so the capsule stays round under
                // non-uniform scale.
                float scaledRadius = collisionRadius * Mathf.Max(
                    Mathf.Abs(lossyScale.x),
                    Mathf.Abs(lossyScale.y),
                    Mathf.Abs(lossyScale.z));
                _shapeId = World.box3DManager.CreateDynamicCapsule(
                    transform.position,
                    transform.rotation,
                    scaledRadius,
                    offsetCenter1,
                    offsetCenter2,
                    this);
            }
            else
            {
                Vector3 offsetCenter = Vector3.Scale(collisionCenter1, lossyScale);
                // Both the box size and its center are scaled component-wise by lossyScale.
                _shapeId = World.box3DManager.CreateDynamicBox(
                    transform.position,
                    transform.rotation,
                    Vector3.Scale(collisionSize, lossyScale),
                    offsetCenter,
                    this);
            }
        }

        /// <summary>
        /// Clears every onGrabbed subscriber, so listeners must subscribe again after the component
        /// is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            World.box3DManager?.RemoveBox(_shapeId);
            _shapeId = -1;
            frozen = false;
            isCarried = false;
            hasOriginalFilter = false;
            onGrabbed = null;
        }

        private void FixedUpdate()
        {
            if (_shapeId < 0)
            {
                return;
            }

            // Asks the heightfield to make sure a chunk exists at this object's x/z position every
            // step, before the pose is synced.
            World.heightfield?.EnsureHeightfieldChunk(transform.position.x, transform.position.z);

            // Frozen bodies are not copied back, so their transform keeps whatever SetPosition,
            // SetRotation or RestoreRuntimeState wrote last.
            if (!frozen && World.box3DManager != null && World.box3DManager.TryGetBoxTransform(
                    _shapeId,
                    out Vector3 position,
                    out Quaternion rotation))
            {
                transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Draws the collider as OnEnable builds it. The capsule uses an unscaled matrix with
        /// pre-scaled centers and radius. The box uses localToWorldMatrix, which applies the scale
        /// itself. The previous Gizmos matrix and color are restored afterwards.
        /// </summary>
        private void OnDrawGizmos()
        {
            Matrix4x4 oldMatrix = Gizmos.matrix;
            Color oldColor = Gizmos.color;
            Gizmos.color = Color.magenta;

            if (capsuleCollider)
            {
                Vector3 lossyScale = transform.lossyScale;
                Vector3 offsetCenter1 = Vector3.Scale(collisionCenter1, lossyScale);
                Vector3 offsetCenter2 = Vector3.Scale(collisionCenter2, lossyScale);
                float worldRadius = collisionRadius * Mathf.Max(
                    Mathf.Abs(lossyScale.x),
                    Mathf.Abs(lossyScale.y),
                    Mathf.Abs(lossyScale.z));

                Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                DrawWireCapsule(offsetCenter1, offsetCenter2, worldRadius);
            }
            else
            {
                Gizmos.matrix = transform.localToWorldMatrix;
                Gizmos.DrawWireCube(collisionCenter1, collisionSize);
            }

            Gizmos.matrix = oldMatrix;
            Gizmos.color = oldColor;
        }

        /// <summary>
        /// Draws two end spheres and four lines between them. When the two centers are closer than
        /// 0.00001 apart, only the spheres are drawn.
        /// </summary>
        private static void DrawWireCapsule(Vector3 center1, Vector3 center2, float radius)
        {
            Gizmos.DrawWireSphere(center1, radius);
            Gizmos.DrawWireSphere(center2, radius);

            Vector3 axis = center2 - center1;
            float height = axis.magnitude;
            if (height <= 0.00001f)
            {
                return;
            }

            axis /= height;
            Vector3 side1 = Vector3.Cross(axis, Vector3.up);
            // An axis parallel to up gives a near-zero cross product, so the right vector is used
            // as the reference instead.
            if (side1.sqrMagnitude <= 0.00001f)
            {
                side1 = Vector3.Cross(axis, Vector3.right);
            }

            side1 = side1.normalized * radius;
            // side2 is perpendicular to both the axis and side1, so the four lines sit 90 degrees
            // apart around the capsule.
            Vector3 side2 = Vector3.Cross(axis, side1).normalized * radius;

            Gizmos.DrawLine(center1 + side1, center2 + side1);
            Gizmos.DrawLine(center1 - side1, center2 - side1);
            Gizmos.DrawLine(center1 + side2, center2 + side2);
            Gizmos.DrawLine(center1 - side2, center2 - side2);
        }
    }
}
