using System;
using UnityEngine;

namespace family
{
    /// <summary>
    /// The cloud layer; the weather turns its triangle culling off while it rains.
    /// </summary>
    public class CloudManager : MonoBehaviour
    {
        private const string IssueTitle = "Sleep in the bed, the overnight pass, the children's HUD, and the weather";

        public static CloudManager ActiveInstance { get; private set; }

        public float CloudHeight => throw new NotImplementedException(IssueTitle);

        public void SetCloudTriCullEnabled(bool cullEnabled)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
