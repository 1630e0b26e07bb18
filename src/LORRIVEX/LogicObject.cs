using UnityEngine;

namespace LORRIVEX
{
    public class LogicObject : MonoBehaviour
    {
        [SerializeField] private Vector3 boxSize = Vector3.one;

        private int _boxId = -1;

        // Boxes exist once the physics manager is awake, so the box is made in Start.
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
