// Stand-in for Unity: AnimationCurve and Keyframe, evaluated as cubic Hermite segments between keys.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time)); }
        public AnimationCurve() : this(Array.Empty<Keyframe>()) { }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (keys.Length == 1 || time <= keys[0].time) return keys[0].value;
            Keyframe last = keys[keys.Length - 1];
            if (time >= last.time) return last.value;
            for (int i = 0; i < keys.Length - 1; i++)
            {
                Keyframe k0 = keys[i], k1 = keys[i + 1];
                if (time > k1.time) continue;
                float dt = k1.time - k0.time;
                if (dt <= 0f) return k1.value;
                float t = (time - k0.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
                // An infinite tangent is not read as a step in this stub, unlike Unity, which
                // holds the key's value until the next key; here the Hermite term turns infinite
                // or NaN.
                return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * m1;
            }
            return last.value;
        }
    }
}
