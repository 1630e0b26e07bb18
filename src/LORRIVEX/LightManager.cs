using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Point lights placed by id.
    /// </summary>
    public class LightManager : MonoBehaviour
    {
        public void UpdateLight(int id, Vector3 position, Color color)
        {
            throw new NotImplementedException("Wolf Mama protects the children; creature names; voice lines and face animation; the rest of the files");
        }
    }
}
