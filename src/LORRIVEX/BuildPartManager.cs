using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>The buildable parts (<see cref="World.buildPartManager"/>) and the static parts built from them.</summary>
    public class BuildPartManager : MonoBehaviour
    {
        [SerializeField] private List<BuildPart> buildPartTemplates = new List<BuildPart>();

        /// <summary>Every buildable part; a build plan names one by its index here.</summary>
        public IReadOnlyList<BuildPart> BuildPartTemplates => buildPartTemplates;

        /// <summary>The index of <paramref name="part"/> among the templates, or -1.</summary>
        public int IndexOf(BuildPart part) => buildPartTemplates.IndexOf(part);

        /// <summary>
        /// Builds the static part of template <paramref name="templateIndex"/> at <paramref name="gridPosition"/>: a clone of
        /// its prefab under this manager, whose <see cref="LORRIVEXStationObject"/>, if any, makes its station.
        /// </summary>
        public void CreateBuildPart(int templateIndex, Vector3Int gridPosition, BuildPart.Rotation rotation)
        {
            BuildPart part = buildPartTemplates[templateIndex];
            Matrix4x4 placement = part.GetPlacementMatrix(gridPosition, rotation);
            Instantiate(part.prefab, placement.GetPosition(), placement.rotation, transform);
        }
    }
}
