using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The wells: where children stand to draw water, and filling and emptying buckets.
    /// </summary>
    public class WaterWellLogicManager : LogicManagerBase
    {
        private const string IssueTitle = "Command mode: children carry items (pickup workers), deliver them, and fetch water";

        /// <summary>Where <paramref name="well"/> is and how many children can draw from it.</summary>
        public bool TryGetWaterCollectionTarget(LogicData well, out Vector3 wellPosition, out int availableHandCount)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Where children walk to reach <paramref name="well"/>.</summary>
        public bool TryGetWaterCollectionRouteTarget(LogicData well, out Vector3 routePosition)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Whether <paramref name="rigid"/> is an empty bucket; false for null.</summary>
        public bool IsEmptyBucket(RigidTransform rigid)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>
        /// Fills <paramref name="bucket"/> at <paramref name="well"/>, swapping the carried item through
        /// <paramref name="replaceCarried"/>(source, replacement).
        /// </summary>
        public bool TryFillBucket(LogicData well, RigidTransform bucket, Func<RigidTransform, RigidTransform, bool> replaceCarried)
        {
            throw new NotImplementedException(IssueTitle);
        }

        /// <summary>Empties <paramref name="bucket"/> at <paramref name="position"/>.</summary>
        public bool TryDumpBucket(RigidTransform bucket, Vector3 position, Func<RigidTransform, RigidTransform, bool> replaceCarried)
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
