using UnityEngine;

namespace family
{
    /// <summary>
    /// The cloud layer; the weather turns its triangle culling off while it rains.
    /// </summary>
    public class CloudManager : MonoBehaviour
    {
        [SerializeField] Material cloudMaterial;
        [SerializeField] float cloudHeight = 200f;

        public static CloudManager ActiveInstance { get; private set; }

        /// <summary>The world height of the cloud layer.</summary>
        public float CloudHeight => cloudHeight;

        void OnEnable()
        {
            ActiveInstance = this;
        }

        void OnDisable()
        {
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        /// <summary>Turns the culling of the cloud mesh's triangles on or off in the cloud material.</summary>
        public void SetCloudTriCullEnabled(bool cullEnabled)
        {
            if (cloudMaterial != null)
            {
                cloudMaterial.SetFloat(Constants.enableCloudTriCullID, cullEnabled ? 1f : 0f);
            }
        }
    }
}
