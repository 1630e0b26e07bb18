/*
 * Copies six inspector-set wind values into global shader properties every frame, so any material
 * reading those IDs sees current values and edits made while running take effect on the next
 * frame.
 */
using UnityEngine;

namespace family
{
    public class Wind : MonoBehaviour
    {
        [Header("Global Wind")]
        [SerializeField] float globalWindPeriod1 = 1;
        [SerializeField] float globalWindPeriod2 = 0.01f;
        [SerializeField] float globalWindSpeed1 = 1;
        [SerializeField] float globalWindSpeed2 = 0.5f;
        [SerializeField] float globalWindStrength1 = 0.1f;
        [SerializeField] float globalWindStrength2 = 0.1f;

        void Update()
        {
            // Each call sets its own property, so the order of the six calls does not matter.
            Shader.SetGlobalFloat(Constants.globalWindPeriod1ID, globalWindPeriod1);
            Shader.SetGlobalFloat(Constants.globalWindPeriod2ID, globalWindPeriod2);
            Shader.SetGlobalFloat(Constants.globalWindSpeed2ID, globalWindSpeed2);
            Shader.SetGlobalFloat(Constants.globalWindSpeed1ID, globalWindSpeed1);
            Shader.SetGlobalFloat(Constants.globalWindStrength1ID, globalWindStrength1);
            Shader.SetGlobalFloat(Constants.globalWindStrength2ID, globalWindStrength2);
        }
    }
}
