// Stand-in for Box3d's hybrid layer: the scene component that owns a PhysicsWorld.
// Game code finds it like any scene component, e.g. FindFirstObjectByType<Box3dWorld>(), and uses its World.
// Nothing steps the world: there is no contact solver in the stand-in (see PhysicsWorld.cs).
// Written from the game's calls; not the library's code.
using UnityEngine;

namespace Box3d.Hybrid
{
    public class Box3dWorld : MonoBehaviour
    {
        private PhysicsWorld _world;

        // Made on first use, so that shapes can be created from any component's Awake or OnEnable.
        public PhysicsWorld World => _world ??= new PhysicsWorld();

        private void OnDestroy()
        {
            _world?.Destroy();
            _world = null;
        }
    }
}
