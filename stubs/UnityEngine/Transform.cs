// Stand-in for Unity: Transform, with a parent/child hierarchy and world and local poses.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> childList = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => childList.Count;
        /// <summary>
        /// An index outside 0 to childCount-1 throws the list's ArgumentOutOfRangeException here,
        /// where Unity throws its own UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => childList[index];
        /// <summary>
        /// Walks a copy of the child list taken when enumeration starts, so children detached or
        /// added inside a foreach don't change what it visits; Unity's enumerator reads children by
        /// index as it goes, so detaching one there skips the next.
        /// </summary>
        public IEnumerator GetEnumerator() => childList.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.childList.Remove(this);
            parentTransform = p;
            p?.childList.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            StandIn.Host.OnParentChanged(gameObject, wasActive);
        }
        private static float Div(float a, float b) => b != 0f ? a / b : a;

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform t = this;
            foreach (string part in parts)
            {
                Transform next = null;
                foreach (Transform c in t.childList) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = Quaternion.Normalize(value); }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos) : localPos;
            set => localPos = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRot : localRot;
            set => localRot = Quaternion.Normalize(parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value);
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScl) : localScl;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }
}
