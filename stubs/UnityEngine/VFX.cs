// Stand-in for Unity: VisualEffect keeps the events sent to it and simulates no particles.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VFXEventAttribute
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal VFXEventAttribute() { }
        public VFXEventAttribute(VFXEventAttribute original)
        {
            foreach (var pair in original.values) values[pair.Key] = pair.Value;
        }

        public void SetVector3(int nameID, Vector3 value) => values[nameID] = value;
        public Vector3 GetVector3(int nameID) => values.TryGetValue(nameID, out object v) && v is Vector3 w ? w : default;
    }

    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<int, int> eventCounts = new Dictionary<int, int>();
        private readonly Dictionary<int, VFXEventAttribute> lastEventAttributes = new Dictionary<int, VFXEventAttribute>();

        public VFXEventAttribute CreateVFXEventAttribute() => new VFXEventAttribute();

        public void SendEvent(int eventNameID, VFXEventAttribute eventAttribute)
        {
            eventCounts[eventNameID] = GetSentEventCount(eventNameID) + 1;
            lastEventAttributes[eventNameID] = eventAttribute == null ? null : new VFXEventAttribute(eventAttribute);
        }

        /// <summary>Not Unity API: how many times an event was sent, for the host to read.</summary>
        public int GetSentEventCount(int eventNameID) => eventCounts.TryGetValue(eventNameID, out int n) ? n : 0;
        /// <summary>Not Unity API: a copy of the attribute sent with the event's last send, for the host to read.</summary>
        public VFXEventAttribute GetLastEventAttribute(int eventNameID) => lastEventAttributes.TryGetValue(eventNameID, out VFXEventAttribute a) ? a : null;
    }
}
