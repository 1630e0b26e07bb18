using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// An interactive object standing in the scene, such as the bed or the well: the box in the world that carries its
    /// <see cref="LogicData"/> for the <see cref="LogicManagerBase"/> on the same object, removed with it.
    /// </summary>
    public class LogicObject : MonoBehaviour
    {
        [SerializeField] private Vector3 boxSize = Vector3.one;

        private int _boxId = -1;

        /// <summary>Boxes exist once the physics manager is awake, so the box is made at the start.</summary>
        private void Start()
        {
            _boxId = World.box3DManager.CreateStaticBox(transform.position, transform.rotation, boxSize,
                CPUCollisionType.DEFAULT, new LogicData { manager = GetComponent<LogicManagerBase>() });
        }

        private void OnDestroy()
        {
            World.box3DManager?.RemoveBox(_boxId);
        }
    }
}
