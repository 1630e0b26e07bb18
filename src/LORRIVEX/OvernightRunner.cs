/*
 * Calls RunOvernight on every active behaviour that implements IRunOvernight, in instance-ID
 * order.
 */
using UnityEngine;

namespace LORRIVEX
{
    public static class OvernightRunner
    {
        public static void Run()
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.InstanceID))
            {
                if (behaviour is IRunOvernight overnight)
                {
                    overnight.RunOvernight();
                }
            }
        }
    }
}
