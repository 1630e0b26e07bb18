// Stand-in for Unity: UnityEngine.EventSystems. The EventSystem keeps the selected object; the host selects through it.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        public GameObject currentSelectedGameObject => selected;

        internal void Select(GameObject target)
        {
            if (selected == target) return;
            GameObject previous = selected;
            selected = target;
            // The new object gets no select call in this stub, unlike Unity, which also notifies
            // the newly selected object.
            if (previous != null) previous.GetComponent<Selectable>()?.OnDeselected();
        }

        private void OnEnable() => systems.Add(this);
        private void OnDisable() => systems.Remove(this);
    }
}
