// Stand-in for Unity: Camera and Ray. The camera renders nothing; its projection math (a perspective view of
// Screen.width x Screen.height pixels) is real for the conversions the game calls.
using System.Linq;

namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 m_Origin, m_Direction;

        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
    }

    public sealed class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_NearClip = 0.3f;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
            => StandIn.Host.AllComponents(false).OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        public float aspect => (float)pixelWidth / pixelHeight;
        /// <summary>
        /// Always the whole screen; Unity takes the camera's viewport rect, which covers the whole
        /// screen only by default.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Screen pixels (origin bottom left); z is the distance in front of the camera along its forward axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            float ndcX = c.x / (c.z * tanHalf * aspect);
            float ndcY = c.y / (c.z * tanHalf);
            return new Vector3((ndcX + 1f) * 0.5f * pixelWidth, (ndcY + 1f) * 0.5f * pixelHeight, c.z);
        }

        // A ray from the near plane through the screen pixel (z is ignored).
        public Ray ScreenPointToRay(Vector3 position)
        {
            float tanHalf = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            float ndcX = position.x / pixelWidth * 2f - 1f;
            float ndcY = position.y / pixelHeight * 2f - 1f;
            Vector3 local = new Vector3(ndcX * tanHalf * aspect, ndcY * tanHalf, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * m_NearClip, direction);
        }
    }
}
