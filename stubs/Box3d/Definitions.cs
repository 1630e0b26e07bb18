// Stand-in for Box3d: the definition and value types that Box3DManager fills in and reads back.
// Written from the game's calls; not the library's code.
using Unity.Mathematics;

namespace Box3d
{
    public enum BodyType { Static, Kinematic, Dynamic }

    public struct BodyDef
    {
        public BodyType Type;
        public float3 Position;
        public quaternion Rotation;

        public static BodyDef Default => new BodyDef { Type = BodyType.Static, Rotation = quaternion.identity };
    }

    public struct SurfaceMaterial
    {
        public float Friction;
        public float RollingResistance;
    }

    // Friction and rolling resistance are kept on the shape definition only: there is no contact solver to use them.
    public struct ShapeDef
    {
        public SurfaceMaterial BaseMaterial;

        public static ShapeDef Default => default;
    }

    public struct CollisionFilter
    {
        public ulong CategoryBits;
        public ulong MaskBits;

        public static CollisionFilter Default => new CollisionFilter { CategoryBits = 1UL, MaskBits = ulong.MaxValue };
    }

    public struct QueryFilter
    {
        public ulong CategoryBits;
        public ulong MaskBits;

        public static QueryFilter Default => new QueryFilter { CategoryBits = 1UL, MaskBits = ulong.MaxValue };
    }

    // An axis-aligned box in the body's frame: half extents around a local center.
    public struct BoxHull
    {
        internal float3 Center;
        internal float3 HalfExtents;

        public static BoxHull CreateOffset(float halfWidth, float halfHeight, float halfDepth, float3 center)
        {
            return new BoxHull { Center = center, HalfExtents = new float3(halfWidth, halfHeight, halfDepth) };
        }
    }

    // A segment between two points in the body's frame, swept by a radius.
    public struct Capsule
    {
        public float3 Center1;
        public float3 Center2;
        public float Radius;
    }

    // Which axes a body may move or turn along. Kept on the body; with no solver nothing moves anyway.
    public struct MotionLocks
    {
    }

    public struct RayResult
    {
        public ShapeId ShapeId;
        public float3 Point;
        public float3 Normal;
        public float Fraction;
        public bool Hit;
    }

    public struct RayHit
    {
        public ShapeId ShapeId;
        public float3 Point;
        public float3 Normal;
        public float Fraction;
    }
}
