using family;
using LORRIVEX;
using StandIn;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// What the game's scene holds, made in code with plain values, as Unity would load it from the scene file.
    /// The program and the tests build the same scene through it.
    /// </summary>
    public class SceneBuilder
    {
        public DayManager dayManager;
        public SkyManager skyManager;
        public SkySettings skySettings;
        public Wind wind;
        public WorldSerializer worldSerializer;

        /// <summary>Builds the scene; Awake and OnEnable run once everything is in place.</summary>
        public static SceneBuilder Build()
        {
            var scene = new SceneBuilder();
            Host.LoadScene(scene.BuildObjects);
            return scene;
        }

        private void BuildObjects()
        {
            skySettings = ScriptableObject.CreateInstance<SkySettings>();
            skySettings.name = "SkySettings";
            skySettings.frames = new[]
            {
                Frame(0, new Color(0.02f, 0.03f, 0.10f), new Color(0.05f, 0.05f, 0.12f), 600f),
                Frame(6, new Color(0.90f, 0.55f, 0.40f), new Color(0.80f, 0.60f, 0.50f), 800f),
                Frame(12, new Color(0.45f, 0.65f, 1.00f), new Color(0.75f, 0.85f, 1.00f), 1000f),
                Frame(18, new Color(0.85f, 0.40f, 0.30f), new Color(0.70f, 0.45f, 0.40f), 700f),
            };

            var sky = new GameObject("Sky");
            skyManager = sky.AddComponent<SkyManager>();
            skyManager.skySettings = skySettings;
            skyManager.skyMaterial = new Material(Shader.Find("Skybox/LORRIVEX")) { name = "Skybox" };
            var sun = new GameObject("Sun");
            skyManager.sunLight = sun.AddComponent<Light>();

            var day = new GameObject("Day");
            dayManager = day.AddComponent<DayManager>();
            Host.Set(dayManager, "skyManager", skyManager);

            wind = new GameObject("Wind").AddComponent<Wind>();

            worldSerializer = new GameObject("WorldSerializer").AddComponent<WorldSerializer>();
        }

        private static SkySettings.SkyFrame Frame(int hour, Color skyTint, Color fogColor, float fogEnd)
        {
            return new SkySettings.SkyFrame
            {
                timeOfDay = hour,
                skyTint = skyTint,
                sunTint = Color.Lerp(Color.white, skyTint, 0.5f),
                lightColor = Color.Lerp(Color.white, skyTint, 0.3f),
                cloudTint = Color.Lerp(Color.white, skyTint, 0.2f),
                atmosphereThickness = 0.8f + hour / 24f,
                fogColor = fogColor,
                fogStart = 10f,
                fogEnd = fogEnd,
                fogHeight = 255f,
                skyFog = 0.5f,
                ambience = fogColor * 0.8f,
            };
        }
    }
}
