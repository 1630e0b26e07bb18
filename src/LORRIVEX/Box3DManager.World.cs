using Box3d.Hybrid;

namespace LORRIVEX
{
    public partial class Box3DManager
    {
        private Box3dWorld cachedWorld;

        /// <summary>The scene's Box3d world, found once and cached; false when the scene has none.</summary>
        private bool TryGetWorld(out Box3dWorld world)
        {
            if (cachedWorld == null)
                cachedWorld = FindFirstObjectByType<Box3dWorld>();

            world = cachedWorld;
            return world != null;
        }
    }
}
