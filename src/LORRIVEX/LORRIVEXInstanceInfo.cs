using System.Runtime.InteropServices;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// One instance's packed GPU record (<c>_LORRIVEXInstanceInfo</c>). The shaders, not in the repo, define the meaning
    /// of the vector and the three data bytes.
    /// </summary>
    public struct LORRIVEXInstanceInfo
    {
        public enum RenderMode : byte
        {
            HIDDEN
        }

        public enum BodyType : byte
        {
            HIDDEN
        }

        public byte renderMode;
        public Faction faction;
        public Vector2 vector;
        public byte data0;
        public byte data1;
        public byte data2;
        public byte bodyType;
        [MarshalAs(UnmanagedType.U1)]
        public bool flag;

        public LORRIVEXInstanceInfo(byte renderMode, Faction faction, Vector2 vector, byte data0, byte data1, byte data2, byte bodyType, bool flag)
        {
            this.renderMode = renderMode;
            this.faction = faction;
            this.vector = vector;
            this.data0 = data0;
            this.data1 = data1;
            this.data2 = data2;
            this.bodyType = bodyType;
            this.flag = flag;
        }
    }
}
