using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The wolf that protects the children: its body, animation and its fake creature instance.</summary>
    public class WolfMama : MonoBehaviour
    {
        private const string IssueTitle = "Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files";

        /// <summary>The wolf in the scene, or null.</summary>
        public static WolfMama ActiveInstance { get; private set; }

        private void OnEnable()
        {
            ActiveInstance = this;
        }

        private void OnDisable()
        {
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        /// <summary>How much the wolf is moving, from 0 (still) to 1.</summary>
        public float MovementAlpha => throw new NotImplementedException(IssueTitle);

        /// <summary>Turns the wolf's forward towards <paramref name="direction"/> at <paramref name="speed"/>.</summary>
        public void LerpTransformForward(Vector3 direction, float speed)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Plays the animator state <paramref name="stateName"/> in <paramref name="bodyState"/>.</summary>
        public void PlayAnimation(string stateName, BodyState bodyState)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>The handle of the wolf's fake creature instance; false when it has none.</summary>
        public bool TryGetHandle(out Handle handle)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
