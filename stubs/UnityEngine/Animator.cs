// Stand-in for Unity: Animator. It evaluates no animation; it stores its float parameters and the last state played on
// each layer so that they can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> layerStates = new Dictionary<int, int>();

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;

        public void Play(string stateName, int layer = -1) => Play(StringToHash(stateName), layer);
        public void Play(int stateNameHash, int layer = -1) => layerStates[layer < 0 ? 0 : layer] = stateNameHash;

        // No transition is ever under way: a state played is current at once.
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { shortNameHash = layerStates.TryGetValue(layerIndex, out int h) ? h : 0 };
    }
}
