/*
 * Keeps a registry of bodies and shapes in a Box3D world and gives callers small integer ids
 * instead of engine handles. Each create path builds one body with one shape and writes the
 * integer id into the shape's UserData. It sets the shape's filter from its collision type and
 * files a record in shapesById, plus a per-kind lookup for rigid transforms, build plans or
 * stations. Ray and sphere queries run against the world and map engine shape ids back to those
 * records through TryGetBox, dropping any hit that has no record. The world comes from
 * TryGetWorld; when that fails, creation returns -1 and queries report nothing.
 */
using System;
using System.Collections.Generic;
using Box3d;
using Box3d.Hybrid;
using Unity.Mathematics;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace LORRIVEX
{
    /// <summary>
    /// Central registry/facade for LORRIVEX's authoritative Box3D collision shapes.
    /// </summary>
    public partial class Box3DManager : MonoBehaviour
    {
        /// <summary>
        /// Query result copied out of the registry when the hit is found: the manager's integer id,
        /// the shape's collision type and entity, then the contact point, surface normal and
        /// fraction of the displacement travelled.
        /// </summary>
        public readonly struct Hit
        {
            public readonly int shapeId;
            public readonly CPUCollisionType type;
            public readonly object entity;
            public readonly Vector3 point;
            public readonly Vector3 normal;
            public readonly float fraction;

            public Hit(int shapeId, CPUCollisionType type, object entity, Vector3 point, Vector3 normal, float fraction)
            {
                this.shapeId = shapeId;
                this.type = type;
                this.entity = entity;
                this.point = point;
                this.normal = normal;
                this.fraction = fraction;
            }
        }

        /// <summary>
        /// Registry record for one id: the owning body, its single shape handle and the gameplay
        /// data kept beside them. CreateCapsule never sets platformAttributes, so capsules keep the
        /// field's default.
        /// </summary>
        private sealed class Shape
        {
            public Body body;
            public Box3d.Shape shape;
            public CPUCollisionType type;
            public PlatformAttributes platformAttributes;
            public object entity;
        }

        /// <summary>
        /// Copied into each new shape's base material by CreateShapeDef, so a change affects only
        /// shapes created afterwards.
        /// </summary>
        [Header("Surface Material")]
        [SerializeField, Range(0f, 1f)] private float friction = 0.8f;
        [SerializeField, Min(0f)] private float rollingResistance = 0.1f;

        /// <summary>
        /// Starts at 1 and only increments, so ids are not reused after removal and -1 can mean
        /// failure.
        /// </summary>
        private int nextShapeId = 1;
        private readonly Dictionary<int, Shape> shapesById = new Dictionary<int, Shape>();
        /// <summary>
        /// The per-kind lookups are filled only by RegisterEntity, and only when the collision type
        /// and the entity's class agree, so a shape id sits in at most one of them.
        /// </summary>
        private readonly Dictionary<int, RigidTransform> rigidsByShapeId = new Dictionary<int, RigidTransform>();
        private readonly Dictionary<int, BuildPlanManager.BuildPlan> buildPlansByShapeId = new Dictionary<int, BuildPlanManager.BuildPlan>();
        private readonly Dictionary<int, LORRIVEXStation> stationsByShapeId = new Dictionary<int, LORRIVEXStation>();
        /// <summary>
        /// Query scratch buffers, grown to the registered shape count when too small and kept for
        /// later calls.
        /// </summary>
        private RayHit[] raycastHitBuffer = Array.Empty<RayHit>();
        private ShapeId[] overlapShapeIdBuffer = Array.Empty<ShapeId>();

        /// <summary>
        /// The mask enum's value is itself the bit pattern, so this is a plain cast.
        /// </summary>
        public static ulong GetMaskBits(CPUCollisionMask mask)
        {
            return (ulong)mask;
        }

        /// <summary>
        /// Turns a type into a one-bit mask, e.g. a type with value 3 gives 1UL &lt;&lt; 3 = 8. C#
        /// masks a ulong shift count to its low six bits, so a value of 64 would give bit 0.
        /// </summary>
        public static CPUCollisionMask GetMask(CPUCollisionType type)
        {
            return (CPUCollisionMask)(1UL << (int)type);
        }

        /// <summary>
        /// Starts from the library defaults and overrides only friction and rolling resistance;
        /// both create paths use it.
        /// </summary>
        public ShapeDef CreateShapeDef()
        {
            ShapeDef shapeDef = ShapeDef.Default;
            shapeDef.BaseMaterial.Friction = friction;
            shapeDef.BaseMaterial.RollingResistance = rollingResistance;
            return shapeDef;
        }

        public bool TryGetRigid(int shapeId, out RigidTransform rigid)
        {
            return rigidsByShapeId.TryGetValue(shapeId, out rigid);
        }

        public bool HasShape(int shapeId)
        {
            return shapesById.ContainsKey(shapeId);
        }

        public bool TryGetStation(int shapeId, out LORRIVEXStation station)
        {
            return stationsByShapeId.TryGetValue(shapeId, out station);
        }

        /// <summary>
        /// Unknown ids yield false with PlatformAttributes.NONE.
        /// </summary>
        public bool TryGetPlatformAttributes(int shapeId, out PlatformAttributes platformAttributes)
        {
            if (shapesById.TryGetValue(shapeId, out Shape shape))
            {
                platformAttributes = shape.platformAttributes;
                return true;
            }

            platformAttributes = PlatformAttributes.NONE;
            return false;
        }

        /// <summary>
        /// Clears results first. The Contains check keeps one entry per station object even when
        /// several shape ids map to it, and null entries (including destroyed Unity objects) are
        /// skipped.
        /// </summary>
        public void GetStations(List<LORRIVEXStation> results)
        {
            results.Clear();
            foreach (LORRIVEXStation station in stationsByShapeId.Values)
            {
                if (station != null && !results.Contains(station))
                    results.Add(station);
            }
        }

        /// <summary>
        /// Static body with no local hull offset; this is the only public create path that stores
        /// platform attributes.
        /// </summary>
        public int CreateStaticBox(
            Vector3 position,
            Quaternion rotation,
            Vector3 size,
            CPUCollisionType type,
            object entity = null,
            PlatformAttributes platformAttributes = PlatformAttributes.NONE)
        {
            return CreateBox(position, rotation, size, Vector3.zero, BodyType.Static,
                type, entity, platformAttributes);
        }

        /// <summary>
        /// Kinematic body with no hull offset and no platform attributes.
        /// </summary>
        public int CreateKinematicBox(Vector3 position, Quaternion rotation, Vector3 size,
            CPUCollisionType type, object entity = null)
        {
            return CreateBox(position, rotation, size, Vector3.zero, BodyType.Kinematic,
                type, entity, PlatformAttributes.NONE);
        }

        /// <summary>
        /// Typed DEFAULT with rigid as the entity, so RegisterEntity files it in rigidsByShapeId
        /// when rigid is non-null; localCenter shifts the hull away from the body origin.
        /// </summary>
        public int CreateDynamicBox(Vector3 position, Quaternion rotation, Vector3 size, Vector3 localCenter,
            RigidTransform rigid)
        {
            return CreateBox(position, rotation, size, localCenter, BodyType.Dynamic,
                CPUCollisionType.DEFAULT, rigid, PlatformAttributes.NONE);
        }

        /// <summary>
        /// Capsule between two body-local centres, registered like CreateDynamicBox under DEFAULT
        /// with rigid as its entity.
        /// </summary>
        public int CreateDynamicCapsule(
            Vector3 position,
            Quaternion rotation,
            float radius,
            Vector3 localCenter1,
            Vector3 localCenter2,
            RigidTransform rigid)
        {
            return CreateCapsule(position, rotation, radius, localCenter1, localCenter2,
                BodyType.Dynamic, CPUCollisionType.DEFAULT, rigid);
        }

        /// <summary>
        /// Removes any registered shape, capsules included; unknown ids return at once, so a second
        /// removal does nothing. Every lookup is cleared before the body is destroyed, and
        /// destruction is skipped when the body handle is no longer valid.
        /// </summary>
        public void RemoveBox(int shapeId)
        {
            if (!shapesById.TryGetValue(shapeId, out Shape shape))
                return;

            rigidsByShapeId.Remove(shapeId);
            buildPlansByShapeId.Remove(shapeId);
            stationsByShapeId.Remove(shapeId);
            shapesById.Remove(shapeId);

            if (shape.body.IsValid)
                shape.body.Destroy();
        }

        /// <summary>
        /// displacement is the whole ray, not a direction, and fraction is measured along it. Rays
        /// shorter than 0.001 (squared length under 1e-6) are rejected. If the closest shape has no
        /// record here, the method returns false rather than looking further along the ray.
        /// </summary>
        public bool TryRaycast(Vector3 origin, Vector3 displacement, CPUCollisionMask mask, out Hit hit)
        {
            hit = default;
            if (!TryGetWorld(out Box3dWorld box3DWorld) || displacement.sqrMagnitude < 1e-6f)
                return false;

            RayResult rayResult = box3DWorld.World.CastRayClosest(origin, displacement, CreateFilter(mask));
            if (!rayResult.Hit || !TryGetBox(rayResult.ShapeId, out int shapeId, out Shape box))
                return false;

            hit = new Hit(shapeId, box.type, box.entity, rayResult.Point, rayResult.Normal, rayResult.Fraction);
            return true;
        }

        /// <summary>
        /// The buffer holds one hit per registered shape (at least one), and the span passed to the
        /// world is cut to that capacity. Hits keep the order the world returns, minus shapes
        /// without a record.
        /// </summary>
        public void RaycastAll(Vector3 origin, Vector3 displacement, CPUCollisionMask mask, List<Hit> hits)
        {
            hits.Clear();
            if (!TryGetWorld(out Box3dWorld box3DWorld) || displacement.sqrMagnitude < 1e-6f)
                return;

            int capacity = Mathf.Max(1, shapesById.Count);
            if (raycastHitBuffer.Length < capacity)
                raycastHitBuffer = new RayHit[capacity];

            int count = box3DWorld.World.CastRay(origin, displacement, CreateFilter(mask),
                new Span<RayHit>(raycastHitBuffer, 0, capacity));
            for (int i = 0; i < count; i++)
            {
                RayHit rayHit = raycastHitBuffer[i];
                if (TryGetBox(rayHit.ShapeId, out int shapeId, out Shape box))
                    hits.Add(new Hit(shapeId, box.type, box.entity, rayHit.Point, rayHit.Normal, rayHit.Fraction));
            }
        }

        /// <summary>
        /// Returns false both when nothing is hit and when the closest hit's entity is not a T; in
        /// the second case hit is still filled in.
        /// </summary>
        public bool TryRaycastEntity<T>(Vector3 origin, Vector3 displacement, CPUCollisionMask mask, out T entity, out Hit hit) where T : class
        {
            entity = null;
            if (!TryRaycast(origin, displacement, mask, out hit))
                return false;

            entity = hit.entity as T;
            return entity != null;
        }

        /// <summary>
        /// Treats the sphere as a one-point shape: a single zero local centre placed at center with
        /// the given radius. The point lives in stack memory, hence unsafe. A radius of zero or
        /// less returns an empty list. Only entities of type T are kept, each once.
        /// </summary>
        public unsafe void SphereOverlapEntities<T>(Vector3 center, float radius, CPUCollisionMask mask, List<T> results) where T : class
        {
            results.Clear();
            if (radius <= 0f || !TryGetWorld(out Box3dWorld box3DWorld))
                return;

            int capacity = Mathf.Max(1, shapesById.Count);
            if (overlapShapeIdBuffer.Length < capacity)
                overlapShapeIdBuffer = new ShapeId[capacity];

            Span<ShapeId> outIds = overlapShapeIdBuffer;
            float3* zeroCenter = stackalloc float3[] { float3.zero };
            Span<float3> centers = new Span<float3>(zeroCenter, 1);
            int count = box3DWorld.World.OverlapShape(center, centers, radius, CreateFilter(mask), outIds);
            for (int i = 0; i < count; i++)
            {
                if (TryGetBox(outIds[i], out int _, out Shape box) && box.entity is T entity &&
                    !results.Contains(entity))
                {
                    results.Add(entity);
                }
            }
        }

        /// <summary>
        /// Teleports the body; unknown ids or invalid bodies are ignored, as in the other setters
        /// below.
        /// </summary>
        public void SetBoxTransform(int shapeId, Vector3 position, Quaternion rotation)
        {
            if (shapesById.TryGetValue(shapeId, out Shape box) && box.body.IsValid)
                box.body.SetTransform(position, rotation);
        }

        public bool TryGetBoxTransform(int shapeId, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            if (!shapesById.TryGetValue(shapeId, out Shape box) || !box.body.IsValid)
                return false;

            position = box.body.Position;
            rotation = box.body.Rotation;
            return true;
        }

        public bool TryGetBoxVelocity(int shapeId, out Vector3 velocity)
        {
            velocity = default;
            if (!shapesById.TryGetValue(shapeId, out Shape box) || !box.body.IsValid)
                return false;

            velocity = box.body.LinearVelocity;
            return true;
        }

        /// <summary>
        /// frozen picks Kinematic, otherwise Dynamic, so this never makes a body static.
        /// </summary>
        public void SetBoxType(int shapeId, bool frozen)
        {
            if (shapesById.TryGetValue(shapeId, out Shape box) && box.body.IsValid)
                box.body.SetType(frozen ? BodyType.Kinematic : BodyType.Dynamic);
        }

        public void SetBoxMotionLocks(int shapeId, MotionLocks motionLocks)
        {
            if (shapesById.TryGetValue(shapeId, out Shape box) && box.body.IsValid)
                box.body.SetMotionLocks(motionLocks);
        }

        /// <summary>
        /// The body is woken after the velocity is set, so a sleeping body moves.
        /// </summary>
        public void SetBoxVelocity(int shapeId, Vector3 velocity)
        {
            if (!shapesById.TryGetValue(shapeId, out Shape box) || !box.body.IsValid)
                return;

            box.body.LinearVelocity = velocity;
            box.body.SetAwake(true);
        }

        /// <summary>
        /// Force and point are passed as given to ApplyForce with a final argument of true.
        /// </summary>
        public void ApplyBoxForceAtPoint(int shapeId, Vector3 force, Vector3 point)
        {
            if (!shapesById.TryGetValue(shapeId, out Shape box) || !box.body.IsValid)
                return;

            box.body.ApplyForce(force, point, true);
        }

        /// <summary>
        /// Clears both linear and angular velocity without changing the sleep state.
        /// </summary>
        public void ZeroBoxVelocities(int shapeId)
        {
            if (!shapesById.TryGetValue(shapeId, out Shape box) || !box.body.IsValid)
                return;

            box.body.LinearVelocity = float3.zero;
            box.body.AngularVelocity = float3.zero;
        }

        /// <summary>
        /// Reads the shape's current filter so its other fields survive, then replaces only the two
        /// bit fields with the raw values given.
        /// </summary>
        public void SetBoxFilter(int shapeId, ulong categoryBits, ulong maskBits)
        {
            if (!shapesById.TryGetValue(shapeId, out Shape box) || !box.shape.IsValid)
                return;

            Box3d.CollisionFilter filter = box.shape.GetFilter();
            filter.CategoryBits = categoryBits;
            filter.MaskBits = maskBits;
            box.shape.SetFilter(filter, true);
        }

        /// <summary>
        /// Returns -1 with no world, or for a station type whose entity is not a LORRIVEXStation;
        /// an id is taken only after both checks pass. Half extents are |size|/2 clamped to 0.001,
        /// so size (2, 0, -4) gives (1, 0.001, 2) and zero or negative sizes still build a hull.
        /// </summary>
        private int CreateBox(
            Vector3 position,
            Quaternion rotation,
            Vector3 size,
            Vector3 localCenter,
            BodyType bodyType,
            CPUCollisionType type,
            object entity,
            PlatformAttributes platformAttributes)
        {
            if (!TryGetWorld(out Box3dWorld box3DWorld))
                return -1;

            if (type == CPUCollisionType.LORRIVEX_STATION && !(entity is LORRIVEXStation))
            {
                Debug.LogError("[Box3DManager] LORRIVEX_STATION boxes require a LORRIVEXStation entity.");
                return -1;
            }

            int shapeId = nextShapeId++;
            BodyDef bodyDef = BodyDef.Default;
            bodyDef.Type = bodyType;
            bodyDef.Position = position;
            bodyDef.Rotation = rotation;

            Body body = box3DWorld.World.CreateBody(ref bodyDef);
            BoxHull hull = BoxHull.CreateOffset(
                Mathf.Max(0.001f, Mathf.Abs(size.x) * 0.5f),
                Mathf.Max(0.001f, Mathf.Abs(size.y) * 0.5f),
                Mathf.Max(0.001f, Mathf.Abs(size.z) * 0.5f),
                localCenter);
            ShapeDef shapeDef = CreateShapeDef();
            Box3d.Shape shape = body.CreateHullShape(ref shapeDef, ref hull);
            // Storing the integer id in UserData lets TryGetBox map an engine shape id back to
            // this record.
            shape.UserData = (IntPtr)shapeId;
            // Category and mask bits are both set to the single bit for this shape's type.
            shape.SetFilter(CreateCollisionFilter(GetMask(type)), true);

            // Dictionary.Add would throw on a duplicate key; ids from nextShapeId are unique.
            shapesById.Add(shapeId, new Shape
            {
                body = body,
                shape = shape,
                type = type,
                platformAttributes = platformAttributes,
                entity = entity
            });
            RegisterEntity(shapeId, type, entity);
            return shapeId;
        }

        /// <summary>
        /// Same flow as CreateBox, with the radius taken as its absolute value and clamped to
        /// 0.001.
        /// </summary>
        private int CreateCapsule(
            Vector3 position,
            Quaternion rotation,
            float radius,
            Vector3 localCenter1,
            Vector3 localCenter2,
            BodyType bodyType,
            CPUCollisionType type,
            object entity)
        {
            if (!TryGetWorld(out Box3dWorld box3DWorld))
                return -1;

            if (type == CPUCollisionType.LORRIVEX_STATION && !(entity is LORRIVEXStation))
            {
                Debug.LogError("[Box3DManager] LORRIVEX_STATION boxes require a LORRIVEXStation entity.");
                return -1;
            }

            int shapeId = nextShapeId++;
            BodyDef bodyDef = BodyDef.Default;
            bodyDef.Type = bodyType;
            bodyDef.Position = position;
            bodyDef.Rotation = rotation;

            Body body = box3DWorld.World.CreateBody(ref bodyDef);
            ShapeDef shapeDef = CreateShapeDef();
            Capsule capsule = new Capsule
            {
                Center1 = localCenter1,
                Center2 = localCenter2,
                Radius = Mathf.Max(0.001f, Mathf.Abs(radius))
            };
            Box3d.Shape shape = body.CreateCapsuleShape(ref shapeDef, ref capsule);
            shape.UserData = (IntPtr)shapeId;
            shape.SetFilter(CreateCollisionFilter(GetMask(type)), true);

            shapesById.Add(shapeId, new Shape
            {
                body = body,
                shape = shape,
                type = type,
                entity = entity
            });
            RegisterEntity(shapeId, type, entity);
            return shapeId;
        }

        /// <summary>
        /// An entity whose class does not match its type falls through with no per-kind entry,
        /// while the shape stays in shapesById.
        /// </summary>
        private void RegisterEntity(int shapeId, CPUCollisionType type, object entity)
        {
            switch (type)
            {
                case CPUCollisionType.DEFAULT when entity is RigidTransform rigid:
                    rigidsByShapeId.Add(shapeId, rigid);
                    break;
                case CPUCollisionType.BUILD_PLAN when entity is BuildPlanManager.BuildPlan buildPlan:
                    buildPlansByShapeId.Add(shapeId, buildPlan);
                    break;
                case CPUCollisionType.LORRIVEX_STATION when entity is LORRIVEXStation station:
                    stationsByShapeId.Add(shapeId, station);
                    break;
            }
        }

        /// <summary>
        /// Category and mask bits are both set to the caller's mask bits, so one mask can cover
        /// several types.
        /// </summary>
        private static Box3d.QueryFilter CreateFilter(CPUCollisionMask mask)
        {
            ulong bits = GetMaskBits(mask);
            var filter = Box3d.QueryFilter.Default;
            filter.CategoryBits = bits;
            filter.MaskBits = bits;
            return filter;
        }

        private static Box3d.CollisionFilter CreateCollisionFilter(CPUCollisionMask mask)
        {
            ulong bits = GetMaskBits(mask);
            var filter = Box3d.CollisionFilter.Default;
            filter.CategoryBits = bits;
            filter.MaskBits = bits;
            return filter;
        }

        /// <summary>
        /// Engine ids that are null or no longer valid fail with shapeId -1. Otherwise the UserData
        /// written at creation is read back as the integer id, and that id must still be in
        /// shapesById.
        /// </summary>
        private bool TryGetBox(ShapeId box3DshapeId, out int shapeId, out Shape box)
        {
            shapeId = -1;
            box = null;
            if (box3DshapeId.IsNull)
                return false;

            Box3d.Shape shape = new Box3d.Shape { Id = box3DshapeId };
            if (!shape.IsValid)
                return false;

            shapeId = ((IntPtr)shape.UserData).ToInt32();
            return shapesById.TryGetValue(shapeId, out box);
        }

        /// <summary>
        /// Keys are copied into an array first because RemoveBox removes from shapesById, and
        /// changing a dictionary while enumerating it throws.
        /// </summary>
        private void OnDestroy()
        {
            int[] shapeIds = new int[shapesById.Count];
            shapesById.Keys.CopyTo(shapeIds, 0);
            foreach (int shapeId in shapeIds)
                RemoveBox(shapeId);
        }
    }
}
