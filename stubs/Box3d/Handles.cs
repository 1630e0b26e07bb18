// Stand-in for Box3d: ShapeId, Body and Shape are small handles into a PhysicsWorld's storage, as the library's are.
// A handle goes stale when what it names is destroyed (IsValid turns false); using a stale handle throws.
// Written from the game's calls; not the library's code.
using System;
using Unity.Mathematics;

namespace Box3d
{
    public struct ShapeId
    {
        internal int Index1;        // slot + 1, so that default(ShapeId) is null
        internal ushort World0;
        internal ushort Generation;

        public bool IsNull => Index1 == 0;
    }

    public struct Body
    {
        internal int Index1;
        internal ushort World0;
        internal ushort Generation;

        public bool IsValid => PhysicsWorld.FindBody(this, out _, out _);

        // The pose only changes when it is set: there is no solver and no stepping.
        public float3 Position => Data.Position;
        public quaternion Rotation => Data.Rotation;
        public float3 LinearVelocity { get => Data.LinearVelocity; set => Data.LinearVelocity = value; }
        public float3 AngularVelocity { get => Data.AngularVelocity; set => Data.AngularVelocity = value; }

        public void SetTransform(float3 position, quaternion rotation)
        {
            PhysicsWorld.BodyData data = Data;
            data.Position = position;
            data.Rotation = PhysicsWorld.Normalize(rotation);
        }

        public void SetType(BodyType type) => Data.Type = type;
        public void SetMotionLocks(MotionLocks locks) => Data.MotionLocks = locks;

        // Sleeping and forces only matter to a solver, and there is none: both calls change nothing.
        public void SetAwake(bool awake) => _ = Data;
        public void ApplyForce(float3 force, float3 point, bool wake) => _ = Data;

        public Shape CreateHullShape(ref ShapeDef def, ref BoxHull hull) => World.CreateShape(this, false, hull, default);
        public Shape CreateCapsuleShape(ref ShapeDef def, ref Capsule capsule) => World.CreateShape(this, true, default, capsule);

        public void Destroy() => World.DestroyBody(this);

        private PhysicsWorld World => PhysicsWorld.FindBody(this, out PhysicsWorld world, out _) ? world : throw Stale();
        private PhysicsWorld.BodyData Data => PhysicsWorld.FindBody(this, out _, out PhysicsWorld.BodyData data) ? data : throw Stale();
        private static Exception Stale() => new InvalidOperationException("Box3d: the body handle is not valid.");
    }

    public struct Shape
    {
        public ShapeId Id;

        public bool IsValid => PhysicsWorld.FindShape(Id, out _);

        public IntPtr UserData { get => Data.UserData; set => Data.UserData = value; }

        public CollisionFilter GetFilter() => Data.Filter;

        // There are no contacts to refresh, so the second argument changes nothing.
        public void SetFilter(CollisionFilter filter, bool invokeContacts) => Data.Filter = filter;

        private PhysicsWorld.ShapeData Data => PhysicsWorld.FindShape(Id, out PhysicsWorld.ShapeData data)
            ? data
            : throw new InvalidOperationException("Box3d: the shape handle is not valid.");
    }
}
