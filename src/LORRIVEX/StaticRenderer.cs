/*
 * Holds static mesh entries keyed by render id and draws each one every frame in LateUpdate
 * through Graphics.DrawMesh. AddMesh hands out the id that RemoveMesh takes later. The template
 * index is resolved against World.buildPartManager only at draw time, so it must stay valid for as
 * long as the entry exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class StaticRenderer : MonoBehaviour
    {
        [SerializeField] private bool supportsRigidTransformPreviews;
        [Tooltip("How many meshes its instance buffer holds.")]
        [SerializeField] private int capacity = 4096;

        private readonly Dictionary<int, (int templateIndex, int materialIndex, Matrix4x4 matrix)> _meshes =
            new Dictionary<int, (int, int, Matrix4x4)>();
        private int _nextRenderId;

        public bool SupportsRigidTransformPreviews => supportsRigidTransformPreviews;

        public int AddMesh(int templateIndex, int materialIndex, Matrix4x4 matrix)
        {
            // At capacity the call returns -1 and stores nothing. Ids keep rising and are never
            // reused after a removal.
            if (_meshes.Count >= capacity)
            {
                return -1;
            }

            _meshes.Add(_nextRenderId, (templateIndex, materialIndex, matrix));
            return _nextRenderId++;
        }

        public void RemoveMesh(int renderId)
        {
            _meshes.Remove(renderId);
        }

        private void LateUpdate()
        {
            foreach ((int templateIndex, int materialIndex, Matrix4x4 matrix) in _meshes.Values)
            {
                BuildPart part = World.buildPartManager.BuildPartTemplates[templateIndex];
                Graphics.DrawMesh(part.GetMesh(materialIndex), matrix, part.GetMaterial(materialIndex), 0, null);
            }
        }
    }
}
