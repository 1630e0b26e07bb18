// Stand-in for Unity: a visual effect is the GPU's; VisualEffect takes the events sent to it and simulates nothing.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VFXEventAttribute
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal VFXEventAttribute() { }

        public void SetVector3(int nameID, Vector3 value) => values[nameID] = value;
    }

    public class VisualEffect : Behaviour
    {
        public VFXEventAttribute CreateVFXEventAttribute() => new VFXEventAttribute();

        public void SendEvent(int eventNameID, VFXEventAttribute eventAttribute) { }
    }
}
