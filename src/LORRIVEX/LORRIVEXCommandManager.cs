using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Gives access to the command behaviours (<see cref="World.lorrivexCommandManager"/>): components on this manager's
    /// GameObject, such as <see cref="LORRIVEXStationBehavior"/> and <see cref="LORRIVEXAttackBehavior"/>.
    /// </summary>
    public class LORRIVEXCommandManager : MonoBehaviour
    {
        /// <summary>The command behaviour of type <typeparamref name="T"/> on this GameObject, or null.</summary>
        public T GetCommand<T>() where T : class
        {
            return GetComponent<T>();
        }
    }
}
