using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Draws many static meshes of build-part templates, such as build-plan previews.</summary>
    public class StaticRenderer : MonoBehaviour
    {
        private const string IssueTitle = "Build plans: the blueprint menu, placing and removing plans, constructing them";

        [SerializeField] private bool supportsRigidTransformPreviews;

        /// <summary>True when it also draws previews of parts that become rigids.</summary>
        public bool SupportsRigidTransformPreviews => supportsRigidTransformPreviews;

        /// <summary>
        /// Adds the mesh of material <paramref name="materialIndex"/> of template <paramref name="templateIndex"/> at
        /// <paramref name="matrix"/>; returns its render id, or a negative number on failure.
        /// </summary>
        public int AddMesh(int templateIndex, int materialIndex, Matrix4x4 matrix)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void RemoveMesh(int renderId)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
