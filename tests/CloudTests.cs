/*
 * Checks that starting rain with lightning pushes the cloud values into the cloud material: the
 * rain sky's density and the lightning's intensity and world position. Both lightning intervals
 * are set to 0.5 first, so flashes come at a fixed interval.
 */
using LORRIVEX;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CloudTests : SceneTest
    {
        [Fact]
        public void RainCloudsAndALightningFlashReachTheCloudMaterial()
        {
            WeatherManager weather = scene.weatherManager;
            Host.Set(weather, "minLightningInterval", 0.5f);
            Host.Set(weather, "maxLightningInterval", 0.5f);
            Host.Run(10, 0.1f);
            weather.StartRain(instant: true);
            // Steps 0.1 s frames, at most 50 of them, until a flash is active with a positive
            // intensity. If none comes in time, the intensity assertion below fails rather than
            // the loop hanging.
            for (int i = 0; i < 50 && !(weather.IsLightningActive && weather.LightningIntensity > 0f); i++)
            {
                Host.Step(0.1f);
            }

            Assert.Equal(scene.rainSkyOverride.cloudDensity, scene.cloudMaterial.GetFloat(Constants.cloudDensityID), 3);
            Assert.True(weather.LightningIntensity > 0f);
            Assert.Equal(weather.LightningIntensity, scene.cloudMaterial.GetFloat(Constants.lightningID));
            Assert.Equal((Vector4)weather.LightningWorldPosition, scene.cloudMaterial.GetVector(Constants.lightningWorldPosID));
        }
    }
}
