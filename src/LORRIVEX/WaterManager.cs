using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The water simulation: a window of simulated cells around the player and the ledger that keeps water outside it.
    /// </summary>
    public class WaterManager : MonoBehaviour
    {
        private const string IssueTitle = "Sleep in the bed, the overnight pass, the children's HUD, and the weather";

        public RenderTexture WaterLedgerTexture { get; private set; }

        public bool TryGetWaterWindowBounds(out int minX, out int minZ, out int maxX, out int maxZ)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool SpawnWaterAtCell(Vector2Int cell, float amount01)
        {
            throw new NotImplementedException(IssueTitle);
        }

        public bool PrepareLedgerForOvernight()
        {
            throw new NotImplementedException(IssueTitle);
        }

        public void RefreshSimulationWindowFromLedger()
        {
            throw new NotImplementedException(IssueTitle);
        }
    }
}
