using System;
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

        /// <summary>Builds the static part of template <paramref name="templateIndex"/> at <paramref name="gridPosition"/>.</summary>
        public void CreateBuildPart(int templateIndex, Vector3Int gridPosition, BuildPart.Rotation rotation)
        {
            throw new NotImplementedException("Build plans: the blueprint menu, placing and removing plans, constructing them");
        }
    }
}
