using UnityEngine;

namespace LORRIVEX
{
    public abstract class LogicManagerBase : MonoBehaviour
    {
        /// <summary>The player used the object described by <paramref name="data"/>.</summary>
        public virtual void OnPrimary(LogicData data)
        {
        }
    }
}
