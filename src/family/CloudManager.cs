/*
 * Copies sky and weather values into one cloud material every LateUpdate: density, volumetric
 * amount and two colours from SkyManager's current statics, plus lightning from the active
 * LORRIVEX.WeatherManager. The most recently enabled instance is published as ActiveInstance, and
 * SetCloudTriCullEnabled writes 1 or 0 to a material float.
 */
using UnityEngine;

namespace family
{
    public class CloudManager : MonoBehaviour
    {
        [SerializeField] Material cloudMaterial;
        [SerializeField] float cloudHeight = 200f;

        public static CloudManager ActiveInstance { get; private set; }

        public float CloudHeight => cloudHeight;

        void OnEnable()
        {
            ActiveInstance = this;
        }

        void OnDisable()
        {
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        /// <summary>
        /// LateUpdate runs after all Update calls of the frame, so values changed in Update that
        /// frame are the ones uploaded.
        /// </summary>
        void LateUpdate()
        {
            if (cloudMaterial == null)
            {
                return;
            }

            cloudMaterial.SetFloat(Constants.cloudDensityID, SkyManager.currentCloudDensity);
            cloudMaterial.SetFloat(Constants.cloudVolumetricID, SkyManager.currentCloudVolumetric);
            cloudMaterial.SetColor(Constants.cloudColor1ID, SkyManager.currentCloudColor1);
            cloudMaterial.SetColor(Constants.cloudColor2ID, SkyManager.currentCloudColor2);

            LORRIVEX.WeatherManager weather = LORRIVEX.WeatherManager.ActiveInstance;
            bool flash = weather != null && weather.IsLightningActive;
            // Intensity is forced to 0 when there is no weather or no active flash.
            cloudMaterial.SetFloat(Constants.lightningID, flash ? weather.LightningIntensity : 0f);
            // Position and size are written only during a flash and keep their last values while
            // intensity is 0.
            if (flash)
            {
                cloudMaterial.SetVector(Constants.lightningWorldPosID, weather.LightningWorldPosition);
                cloudMaterial.SetFloat(Constants.lightningSizeID, weather.LightningSize);
            }
        }

        public void SetCloudTriCullEnabled(bool cullEnabled)
        {
            if (cloudMaterial != null)
            {
                // Booleans go to the shader as 1 or 0, since the material takes a float.
                cloudMaterial.SetFloat(Constants.enableCloudTriCullID, cullEnabled ? 1f : 0f);
            }
        }
    }
}
