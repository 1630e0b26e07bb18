/*
 * Places a station at this object's position and rotation and registers a static collision box
 * that carries it. On destroy it removes the box and disposes the station.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXStationObject : MonoBehaviour
    {
        [SerializeField] private LORRIVEXStationTemplate template;
        [SerializeField] private Vector3 boxSize = Vector3.one;

        /// <summary>
        /// Stays -1 until Start creates the box.
        /// </summary>
        private int _boxId = -1;

        public LORRIVEXStation Station { get; private set; }

        /// <summary>Boxes exist once the physics manager is awake, so the station is made at the start.</summary>
        private void Start()
        {
            Station = new LORRIVEXStation(transform.position, transform.rotation, template);
            _boxId = World.box3DManager.CreateStaticBox(transform.position, transform.rotation, boxSize,
                CPUCollisionType.LORRIVEX_STATION, Station);
        }

        private void OnDestroy()
        {
            World.box3DManager?.RemoveBox(_boxId);
            Station?.Dispose();
        }
    }
}
