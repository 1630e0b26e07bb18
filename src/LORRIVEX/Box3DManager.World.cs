using Box3d;
using Box3d.Hybrid;
using UnityEngine;

namespace LORRIVEX
{
    public partial class Box3DManager
    {
        /// <summary>The category of the terrain's ground shapes: outside every <see cref="CPUCollisionMask"/>.</summary>
        private const ulong GroundCategoryBits = 1UL << 63;

        private Box3dWorld cachedWorld;

        private bool TryGetWorld(out Box3dWorld world)
        {
            if (cachedWorld == null)
                cachedWorld = FindFirstObjectByType<Box3dWorld>();

            world = cachedWorld;
            return world != null;
        }

        /// <summary>
        /// The ground box is not one of the manager's shapes and no query of the manager reports it: the terrain's hits
        /// come from the heightfield.
        /// </summary>
        public bool CreateGroundBox(Vector3 center, Vector3 size)
        {
            if (!TryGetWorld(out Box3dWorld box3DWorld))
                return false;

            BodyDef bodyDef = BodyDef.Default;
            bodyDef.Position = center;
            Body body = box3DWorld.World.CreateBody(ref bodyDef);
            BoxHull hull = BoxHull.CreateOffset(size.x * 0.5f, size.y * 0.5f, size.z * 0.5f, Vector3.zero);
            ShapeDef shapeDef = CreateShapeDef();
            Box3d.Shape shape = body.CreateHullShape(ref shapeDef, ref hull);
            shape.SetFilter(new Box3d.CollisionFilter { CategoryBits = GroundCategoryBits, MaskBits = GetMaskBits(CPUCollisionMask.DEFAULT) }, true);
            return true;
        }
    }
}
