using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Runs the overnight pass: every live <see cref="IRunOvernight"/> in the scene runs once.
    /// </summary>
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
