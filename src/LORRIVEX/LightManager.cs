/*
 * Keeps one point light per id under this object, creating it on first use and again if the stored
 * light was destroyed, then sets its position and color.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class LightManager : MonoBehaviour
    {
        private readonly Dictionary<int, Light> _lights = new Dictionary<int, Light>();

        public void UpdateLight(int id, Vector3 position, Color color)
        {
            if (!_lights.TryGetValue(id, out Light light) || light == null)
            {
                light = new GameObject("Light " + id).AddComponent<Light>();
                light.type = LightType.Point;
                light.transform.SetParent(transform, false);
                _lights[id] = light;
            }

            light.transform.position = position;
            light.color = color;
        }
    }
}
