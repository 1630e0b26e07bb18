/*
 * Finds a command behaviour by type among the components on the same GameObject.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXCommandManager : MonoBehaviour
    {
        public T GetCommand<T>() where T : class
        {
            return GetComponent<T>();
        }
    }
}
