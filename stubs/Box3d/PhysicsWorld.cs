// Stand-in for Box3d: the world that Box3dWorld.World returns. It stores bodies and shapes and answers ray casts and
// overlaps with real geometry against them (see Geometry.cs).
// There is no contact solver and no stepping: a body keeps the pose it was last given, and its velocities are stored
// and read back but never integrated.
// Written from the game's calls; not the library's code.
using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace Box3d
{
    public sealed class PhysicsWorld
    {
        internal sealed class BodyData
        {
            public ushort Generation = 1;
            public bool Alive;
            public BodyType Type;
            public float3 Position;
            public quaternion Rotation;
            public float3 LinearVelocity;
            public float3 AngularVelocity;
            public MotionLocks MotionLocks;
            public readonly List<int> Shapes = new List<int>();
        }

        internal sealed class ShapeData
        {
            public ushort Generation = 1;
            public bool Alive;
            public int Body;
            public bool IsCapsule;
            public BoxHull Hull;
            public Capsule Capsule;
            public CollisionFilter Filter = CollisionFilter.Default;
            public IntPtr UserData;
        }

        // Worlds by index; a destroyed world leaves a null slot, so that old handles never name a newer world.
        private static readonly List<PhysicsWorld> worlds = new List<PhysicsWorld>();

        private readonly ushort index;
        private readonly List<BodyData> bodies = new List<BodyData>();
        private readonly List<ShapeData> shapes = new List<ShapeData>();
        private readonly Stack<int> freeBodies = new Stack<int>();
        private readonly Stack<int> freeShapes = new Stack<int>();

        internal PhysicsWorld()
        {
            index = (ushort)worlds.Count;
            worlds.Add(this);
        }

        internal void Destroy()
        {
            if (index < worlds.Count && worlds[index] == this)
                worlds[index] = null;
        }

        public Body CreateBody(ref BodyDef def)
        {
            int slot = Take(bodies, freeBodies);
            BodyData data = bodies[slot];
            data.Alive = true;
            data.Type = def.Type;
            data.Position = def.Position;
            data.Rotation = Normalize(def.Rotation);
            data.LinearVelocity = float3.zero;
            data.AngularVelocity = float3.zero;
            data.MotionLocks = default;
            return new Body { Index1 = slot + 1, World0 = index, Generation = data.Generation };
        }

        // The closest hit along origin + fraction * translation, fraction in [0, 1].
        public RayResult CastRayClosest(float3 origin, float3 translation, QueryFilter filter)
        {
            RayResult result = default;
            result.Fraction = 1f;
            for (int i = 0; i < shapes.Count; i++)
            {
                if (!Accepts(shapes[i], filter) || !RayCast(shapes[i], origin, translation, out float fraction, out float3 normal))
                    continue;
                if (result.Hit && fraction >= result.Fraction)
                    continue;
                result = new RayResult
                {
                    ShapeId = IdOf(i), Point = origin + translation * fraction, Normal = normal, Fraction = fraction, Hit = true
                };
            }
            return result;
        }

        // Every shape the ray enters, one hit each, in no particular order; stops when the span is full.
        public int CastRay(float3 origin, float3 translation, QueryFilter filter, Span<RayHit> hits)
        {
            int count = 0;
            for (int i = 0; i < shapes.Count && count < hits.Length; i++)
            {
                if (!Accepts(shapes[i], filter) || !RayCast(shapes[i], origin, translation, out float fraction, out float3 normal))
                    continue;
                hits[count++] = new RayHit
                {
                    ShapeId = IdOf(i), Point = origin + translation * fraction, Normal = normal, Fraction = fraction
                };
            }
            return count;
        }

        // The shapes touching the query shape: the points (relative to position) swept by radius. One point is a
        // sphere, two are a capsule. Touching counts. Stops when the span is full.
        public int OverlapShape(float3 position, ReadOnlySpan<float3> points, float radius, QueryFilter filter, Span<ShapeId> shapeIds)
        {
            if (points.Length < 1 || points.Length > 2)
                throw new NotSupportedException("Box3d stand-in: OverlapShape takes one point (sphere) or two (capsule).");
            float3 p1 = position + points[0];
            float3 p2 = position + points[points.Length - 1];

            int count = 0;
            for (int i = 0; i < shapes.Count && count < shapeIds.Length; i++)
            {
                ShapeData shape = shapes[i];
                if (!Accepts(shape, filter))
                    continue;
                BodyData body = bodies[shape.Body];
                float3 a = ToLocal(body, p1), b = ToLocal(body, p2);
                bool touches = shape.IsCapsule
                    ? Geometry.SegmentToSegmentDistance(a, b, shape.Capsule.Center1, shape.Capsule.Center2) <= radius + shape.Capsule.Radius
                    : Geometry.SegmentToBoxDistance(a - shape.Hull.Center, b - shape.Hull.Center, shape.Hull.HalfExtents) <= radius;
                if (touches)
                    shapeIds[count++] = IdOf(i);
            }
            return count;
        }

        internal Shape CreateShape(Body body, bool isCapsule, BoxHull hull, Capsule capsule)
        {
            int slot = Take(shapes, freeShapes);
            ShapeData data = shapes[slot];
            data.Alive = true;
            data.Body = body.Index1 - 1;
            data.IsCapsule = isCapsule;
            data.Hull = hull;
            data.Capsule = capsule;
            // A new shape always starts with CollisionFilter.Default and no user data. Body's
            // create calls pass nothing from their ShapeDef, so a filter set in the definition is
            // lost here, unlike Box3D, where the new shape takes the definition's filter.
            data.Filter = CollisionFilter.Default;
            data.UserData = IntPtr.Zero;
            bodies[data.Body].Shapes.Add(slot);
            return new Shape { Id = IdOf(slot) };
        }

        internal void DestroyBody(Body body)
        {
            BodyData data = bodies[body.Index1 - 1];
            foreach (int slot in data.Shapes)
            {
                shapes[slot].Alive = false;
                shapes[slot].Generation = Next(shapes[slot].Generation);
                freeShapes.Push(slot);
            }
            data.Shapes.Clear();
            data.Alive = false;
            data.Generation = Next(data.Generation);
            freeBodies.Push(body.Index1 - 1);
        }

        internal static bool FindBody(Body body, out PhysicsWorld world, out BodyData data)
        {
            world = body.World0 < worlds.Count ? worlds[body.World0] : null;
            data = world != null && body.Index1 > 0 && body.Index1 <= world.bodies.Count ? world.bodies[body.Index1 - 1] : null;
            return data != null && data.Alive && data.Generation == body.Generation;
        }

        internal static bool FindShape(ShapeId id, out ShapeData data)
        {
            PhysicsWorld world = id.World0 < worlds.Count ? worlds[id.World0] : null;
            data = world != null && id.Index1 > 0 && id.Index1 <= world.shapes.Count ? world.shapes[id.Index1 - 1] : null;
            return data != null && data.Alive && data.Generation == id.Generation;
        }

        internal static quaternion Normalize(quaternion q)
        {
            float4 v = q.value;
            float n = math.sqrt(v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w);
            return n > 1e-12f ? new quaternion(v.x / n, v.y / n, v.z / n, v.w / n) : quaternion.identity;
        }

        // Box3D filtering: both sides must accept each other.
        private static bool Accepts(ShapeData shape, QueryFilter filter)
        {
            return shape.Alive && (shape.Filter.CategoryBits & filter.MaskBits) != 0 && (filter.CategoryBits & shape.Filter.MaskBits) != 0;
        }

        private bool RayCast(ShapeData shape, float3 origin, float3 translation, out float fraction, out float3 normal)
        {
            BodyData body = bodies[shape.Body];
            float3 o = ToLocal(body, origin);
            float3 d = Geometry.Rotate(math.conjugate(body.Rotation), translation);
            bool hit = shape.IsCapsule
                ? Geometry.RayCapsule(o, d, shape.Capsule.Center1, shape.Capsule.Center2, shape.Capsule.Radius, out fraction, out normal)
                : Geometry.RayBox(o - shape.Hull.Center, d, shape.Hull.HalfExtents, out fraction, out normal);
            normal = Geometry.Rotate(body.Rotation, normal);
            return hit;
        }

        private static float3 ToLocal(BodyData body, float3 point) => Geometry.Rotate(math.conjugate(body.Rotation), point - body.Position);

        private ShapeId IdOf(int slot) => new ShapeId { Index1 = slot + 1, World0 = index, Generation = shapes[slot].Generation };

        private static ushort Next(ushort generation) => generation == ushort.MaxValue ? (ushort)1 : (ushort)(generation + 1);

        private static int Take<T>(List<T> slots, Stack<int> free) where T : new()
        {
            if (free.Count > 0)
                return free.Pop();
            slots.Add(new T());
            return slots.Count - 1;
        }
    }
}
