using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A kind of interactive object in the world, such as the bed or the well; the player uses one of its objects with
    /// <see cref="OnPrimary"/>.
    /// </summary>
    public abstract class LogicManagerBase : MonoBehaviour
    {
        /// <summary>The player used the object described by <paramref name="data"/>.</summary>
        public virtual void OnPrimary(LogicData data)
        {
        }
    }
}
