/*
 * Builds the whole scene object by object: first the sky keyframes, day cycle, wind and
 * serializer, then the world, the player and the feature builders, each of which can use what
 * earlier ones made. Build hands BuildObjects to Host.LoadScene, which runs it to fill the public
 * fields that the program and feature builders read afterwards. Private serialized fields are
 * filled through Host.Set by name.
 */
using Box3d.Hybrid;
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
    public partial class SceneBuilder
    {
        public DayManager dayManager;
        public SkyManager skyManager;
        public SkySettings skySettings;
        public Wind wind;
        public WorldSerializer worldSerializer;

        public World world;
        public LORRIVEXManager lorrivex;
        public Template playerTemplate;
        public Template childTemplate;
        public Heightfield heightfield;
        public NavManager navManager;
        public Camera mainCamera;
        public PlayerController playerController;
        public HandService handService;
        public AudioGroup jumpAudioGroup;
        public Singleplayer singleplayer;

        /// <summary>Side of the heightfield in corners: the world spans -64..63 here.</summary>
        public const int HeightfieldSize = 128;
        /// <summary>
        /// The number of children the singleplayer setup starts with.
        /// </summary>
        public const int ChildCountStart = 6;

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
            // Four keyframes at 0, 6, 12 and 18 h, each with its own sky and fog colour and fog
            // end distance.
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

            // Order matters: BuildItems uses handService from BuildPlayer, BuildCommandMode
            // extends BuildWorld's template list, BuildTools needs the tools, tree mesh and item
            // prefabs, and BuildPickupWork needs command mode and the items.
            BuildWorld();
            BuildPlayer();
            BuildSingleplayer();
            BuildPlayerActions();
            BuildItems();
            BuildSleepAndWeather();
            BuildCommandMode();
            BuildTools();
            BuildStations();
            BuildPickupWork();
            BuildWolfNamesAndFaces();
            BuildBuildParts();
        }

        private void BuildWorld()
        {
            world = new GameObject("World").AddComponent<World>();
            new GameObject("Box3dWorld").AddComponent<Box3dWorld>();
            new GameObject("Box3DManager").AddComponent<Box3DManager>();

            // Three templates go into the manager here; the ghost one is also set as its ghost
            // template, and BuildCommandMode appends a hostile fourth.
            playerTemplate = CreateTemplate("Player", Faction.PLAYER);
            childTemplate = CreateTemplate("Child", Faction.PLAYER);
            Template ghostTemplate = CreateTemplate("CommandGhost", Faction.UNUSED_1);
            var lorrivexObject = new GameObject("LORRIVEX");
            lorrivex = lorrivexObject.AddComponent<LORRIVEXManager>();
            Host.Set(lorrivex, "templates", new[]
            {
                new LORRIVEXTemplateEntry { template = playerTemplate },
                new LORRIVEXTemplateEntry { template = childTemplate },
                new LORRIVEXTemplateEntry { template = ghostTemplate },
            });
            Host.Set(lorrivex, "ghostTemplate", ghostTemplate);
            // Utilities and hunger behaviour live on the same object as the manager.
            lorrivexObject.AddComponent<LORRIVEXUtilities>();
            lorrivexObject.AddComponent<LORRIVEXHungerBehavior>();

            new GameObject("FakeLORRIVEX").AddComponent<FakeLORRIVEXManager>();

            var terrain = new GameObject("Terrain");
            heightfield = terrain.AddComponent<Heightfield>();
            Host.Set(heightfield, "size", HeightfieldSize);
            navManager = terrain.AddComponent<NavManager>();

            new GameObject("Sound").AddComponent<SoundManager>();
        }

        private void BuildPlayer()
        {
            // Tagged MainCamera, the tag Camera.main looks for; it starts at (0.5, 16, 0.5).
            var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.transform.position = new Vector3(0.5f, 16f, 0.5f);
            mainCamera = cameraObject.AddComponent<Camera>();

            jumpAudioGroup = ScriptableObject.CreateInstance<AudioGroup>();
            jumpAudioGroup.name = "Jump";
            // One clip of 4410 samples at 44100 Hz, 0.1 s long.
            jumpAudioGroup.clips = new[] { AudioClip.Create("jump", 4410, 1, 44100, false) };

            var player = new GameObject("Player");
            // The player object is made inactive before its components are added, so Unity holds
            // back their Awake until it is activated, and the links below are set by then.
            player.SetActive(false);
            handService = player.AddComponent<HandService>();
            Host.Set(handService, "handCamera", mainCamera);
            playerController = player.AddComponent<PlayerController>();
            Host.Set(playerController, "handService", handService);
            Host.Set(playerController, "jumpAudioGroup", jumpAudioGroup);
        }

        private void BuildSingleplayer()
        {
            singleplayer = new GameObject("Singleplayer").AddComponent<Singleplayer>();
            Host.Set(singleplayer, "seed", 7);
            Host.Set(singleplayer, "playerTemplate", playerTemplate);
            Host.Set(singleplayer, "spawnTemplate", childTemplate);
            Host.Set(singleplayer, "childCountStart", ChildCountStart);
            Host.Set(singleplayer, "radius", 20);
            Host.Set(singleplayer, "navManager", navManager);
            Host.Set(singleplayer, "heightfield", heightfield);
            // Height data comes from GentleSlope, a ramp along +x.
            Host.Set(singleplayer, "heightfieldTexture", GentleSlope());
        }

        /// <summary>
        /// A bare template asset with only its name and faction set.
        /// </summary>
        private static Template CreateTemplate(string name, Faction faction)
        {
            var template = ScriptableObject.CreateInstance<Template>();
            template.name = name;
            template.faction = faction;
            return template;
        }

        /// <summary>A height texture rising gently towards +x: raw heights 40..71 (10..17.75 world units).</summary>
        private static Texture2D GentleSlope()
        {
            var texture = new Texture2D(HeightfieldSize, HeightfieldSize, TextureFormat.R8, false);
            for (int z = 0; z < HeightfieldSize; z++)
            {
                for (int x = 0; x < HeightfieldSize; x++)
                {
                    // x / 4 is integer division, so the height rises one raw step every four
                    // columns: x = 0..3 gives 40, x = 10 gives 42, x = 127 gives 71.
                    float raw = 40f + x / 4;
                    // Stored in red as raw / 255, the only channel R8 keeps.
                    texture.SetPixel(x, z, new Color(raw / 255f, 0f, 0f, 1f));
                }
            }

            return texture;
        }

        /// <summary>
        /// Derives a full sky keyframe from the hour and two colours: the sun, light and cloud
        /// tints are the sky tint blended 50%, 30% and 20% away from white, and ambience is the fog
        /// colour times 0.8, alpha included.
        /// </summary>
        private static SkySettings.SkyFrame Frame(int hour, Color skyTint, Color fogColor, float fogEnd)
        {
            // hour / 24f is float division, so atmosphere thickness is 0.8 at hour 0, 1.05 at 6,
            // 1.3 at 12 and 1.55 at 18.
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
