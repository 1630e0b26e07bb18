using UnityEngine;

namespace LORRIVEX
{
    // x and z (-2048..2047) in 12 bits each, y (0..255) in the top 8 bits.
    public static class Cell
    {
        public static uint Pack(Vector3Int cell)
        {
            uint x = (uint)(cell.x + 2048) & 0xFFFu;
            uint z = (uint)(cell.z + 2048) & 0xFFFu;
            uint y = (uint)cell.y & 0xFFu;
            return x | (z << 12) | (y << 24);
        }
    }
}
