/*
 * Builds the sleep, children and weather setup of the scene. A root canvas holds the yes/no
 * prompt, a fade and a movie parent, and a bed object gets its four outcome movies. The child
 * growth animation template goes to singleplayer, and the children HUD is fed by the hunger
 * behaviour's icons. The weather, cloud, water, ground cover and terrain lifecycle objects follow.
 * BuildSleepAndWeather calls BuildPrompt, BuildChildrenHud and BuildWeather in turn and shares its
 * canvas and inactive prefab root with them. The Night helpers at the end make the named UI
 * objects, textures, sprites and audio groups that BuildBuildParts uses too.
 */
using family;
using LORRIVEX;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public partial class SceneBuilder
    {
        public BedManager bed;
        public PromptUI promptUI;
        public Button promptYesButton;
        public Button promptNoButton;
        public TMP_Text promptText;
        public FadeUI fadeUI;
        public Movie2DManager movie2DManager;
        public LORRIVEXStateDisplayUI stateDisplayUI;
        public LORRIVEXStationManager stationManager;
        public AudioGroup sleepingVictoryAudioGroup;
        public WeatherManager weatherManager;
        public SkyFrameOverride rainSkyOverride;
        public CloudManager cloudManager;
        public Material cloudMaterial;
        public WaterManager waterManager;
        public HeightfieldMeshes heightfieldMeshes;
        public TerrainLifecycle terrainLifecycle;
        public WeatherRainRenderFeature rainRenderFeature;
        public PauseMenuBookRenderFeature bookRenderFeature;

        private void BuildSleepAndWeather()
        {
            // Prefabs live under an inactive root, as assets that are not in the scene; their clones are active.
            var prefabs = new GameObject("Sleep prefabs");
            prefabs.SetActive(false);
            // A root canvas of its own; the prompt, fade, movies, HUD and the growth UI parent all
            // hang under it.
            var canvas = NightUi("Canvas", null);
            canvas.AddComponent<Canvas>();

            BuildPrompt(canvas.transform);

            var fade = NightUi("Fade", canvas.transform);
            fade.AddComponent<CanvasGroup>();
            fadeUI = fade.AddComponent<FadeUI>();

            var movies = NightUi("Movies", canvas.transform);
            movie2DManager = movies.AddComponent<Movie2DManager>();
            // The Movies object is both the manager's home and the parent it is given for its
            // movies.
            Host.Set(movie2DManager, "movieParent", movies.transform);

            var bedObject = new GameObject("Bed");
            bedObject.transform.position = new Vector3(30.5f, 16.5f, 30.5f);
            bed = bedObject.AddComponent<BedManager>();
            // The logic box, 2 × 1 × 2, matches the bed part's two-by-two footprint.
            Host.Set(bedObject.AddComponent<LogicObject>(), "boxSize", new Vector3(2f, 1f, 2f));
            // Each outcome movie is a RectTransform with a 4 × 4 blank RawImage, kept under the
            // inactive prefab root.
            Host.Set(bed, "missingChildPrefab", NightMovie("Missing child movie", prefabs.transform));
            Host.Set(bed, "hungryChildPrefab", NightMovie("Hungry child movie", prefabs.transform));
            Host.Set(bed, "angryPrefab", NightMovie("Angry movie", prefabs.transform));
            Host.Set(bed, "happyChildPrefab", NightMovie("Happy child movie", prefabs.transform));

            var growth = NightUi("Child growth", prefabs.transform);
            growth.AddComponent<CanvasGroup>();
            var growthAnimation = growth.AddComponent<ChildGrowthAnimation>();
            // The growth template is built inactive under the prefab root; its CanvasGroup is
            // added first so the same one can be fetched and handed over below.
            Host.Set(growthAnimation, "childTexture", NightTexture("Child", 16));
            Host.Set(growthAnimation, "childImage", NightUi("Children", growth.transform).AddComponent<RawImage>());
            Host.Set(growthAnimation, "currentCountText", NightUi("Count", growth.transform).AddComponent<TextMeshProUGUI>());
            Host.Set(growthAnimation, "canvasGroup", growth.GetComponent<CanvasGroup>());
            // 2205 samples at 44100 Hz: a 0.05 s clip.
            Host.Set(growthAnimation, "growthAudioClip", AudioClip.Create("growth", 2205, 1, 44100, false));
            Host.Set(growthAnimation, "resolution", 256);
            // Singleplayer gets the growth template and, next, this canvas as the parent for its
            // UI.
            Host.Set(singleplayer, "childGrowthAnimationPrefab", growthAnimation);
            Host.Set(singleplayer, "childGrowthUIParent", canvas.transform);

            BuildChildrenHud(canvas.transform, prefabs.transform);
            BuildWeather();
        }

        private void BuildPrompt(Transform canvas)
        {
            // Prompt holds the PromptUI; Panel under it carries the message, warning and both
            // buttons, and the panel itself is handed over too, so PromptUI reaches all of it.
            var prompt = NightUi("Prompt", canvas);
            promptUI = prompt.AddComponent<PromptUI>();
            var panel = NightUi("Panel", prompt.transform);
            promptText = NightUi("Message", panel.transform).AddComponent<TextMeshProUGUI>();
            promptYesButton = NightUi("Yes", panel.transform).AddComponent<Button>();
            promptNoButton = NightUi("No", panel.transform).AddComponent<Button>();
            Host.Set(promptUI, "panel", panel);
            Host.Set(promptUI, "messageText", promptText);
            Host.Set(promptUI, "warningIcon", NightUi("Warning", panel.transform));
            Host.Set(promptUI, "yesButton", promptYesButton);
            Host.Set(promptUI, "noButton", promptNoButton);
        }

        private void BuildChildrenHud(Transform canvas, Transform prefabs)
        {
            // The entry template is made under the inactive prefab root and given to the HUD as
            // entryPrefab.
            var entry = NightUi("State entry", prefabs).AddComponent<LORRIVEXStateDisplayEntry>();
            Host.Set(entry, "thumbnailImage", NightUi("Icon", entry.transform).AddComponent<Image>());
            Host.Set(entry, "countText", NightUi("Count", entry.transform).AddComponent<TextMeshProUGUI>());

            var hunger = lorrivex.GetComponent<LORRIVEXHungerBehavior>();
            // One HungerTypeInfo per HungerType value; slot i gets an icon named after the name of
            // (HungerType)i.
            var hungerTypes = new HungerTypeInfo[System.Enum.GetValues(typeof(HungerType)).Length];
            for (int i = 0; i < hungerTypes.Length; i++)
            {
                hungerTypes[i] = new HungerTypeInfo { icon = NightIcon(((HungerType)i).ToString()) };
            }

            Host.Set(hunger, "hungerTypeInfos", hungerTypes);

            // Kept in a field as well, since the same group goes to the HUD below.
            sleepingVictoryAudioGroup = NightAudio("Everyone asleep");
            var hud = NightUi("Children HUD", canvas);
            stateDisplayUI = hud.AddComponent<LORRIVEXStateDisplayUI>();
            Host.Set(stateDisplayUI, "entriesContainer", NightUi("Entries", hud.transform).transform);
            Host.Set(stateDisplayUI, "entryPrefab", entry);
            Host.Set(stateDisplayUI, "sleepingThumbnail", NightIcon("Sleeping"));
            Host.Set(stateDisplayUI, "hungerVictoryAudioGroup", NightAudio("Everyone fed"));
            Host.Set(stateDisplayUI, "sleepingVictorAudioGroup", sleepingVictoryAudioGroup);
            Host.Set(stateDisplayUI, "hungerBehavior", hunger);
            Host.Set(stateDisplayUI, "totalCountText", NightUi("Total", hud.transform).AddComponent<TextMeshProUGUI>());

            // The station manager gets no settings here; it is created on its own object.
            stationManager = new GameObject("Stations").AddComponent<LORRIVEXStationManager>();
        }

        private void BuildWeather()
        {
            // A sky override made in code, named Rain, and handed to the weather manager as its
            // rain sky.
            rainSkyOverride = ScriptableObject.CreateInstance<SkyFrameOverride>();
            rainSkyOverride.name = "Rain";
            rainSkyOverride.sunIntensity = 0.3f;
            rainSkyOverride.fogEnd = 150f;
            rainSkyOverride.cloudDensity = 0.8f;

            var weather = new GameObject("Weather");
            var listener = weather.AddComponent<CameraChunkChangeListener>();
            // The weather listener works on chunks of 8; the ground cover's listener below keeps
            // its default size.
            listener.chunkSize = 8;
            var ambience = weather.AddComponent<AudioSource>();
            // This source becomes the weather manager's ambience loop; its clip is not set here.
            ambience.volume = 0.8f;
            weatherManager = weather.AddComponent<WeatherManager>();
            Host.Set(weatherManager, "chunkChangeListener", listener);
            Host.Set(weatherManager, "rainMaterial", new Material(Shader.Find("LORRIVEX/Rain")) { name = "Rain" });
            Host.Set(weatherManager, "rainSkyOverride", rainSkyOverride);
            Host.Set(weatherManager, "weatherAmbienceLoop", ambience);
            // 44100 samples at 44100 Hz: a one-second mono clip.
            Host.Set(weatherManager, "rainOutdoors", AudioClip.Create("rain", 44100, 1, 44100, false));
            Host.Set(weatherManager, "thunderDistant", NightAudio("Thunder far"));
            Host.Set(weatherManager, "thunderClose", NightAudio("Thunder close"));
            rainRenderFeature = ScriptableObject.CreateInstance<WeatherRainRenderFeature>();
            // Each render feature is made as an asset instance and has Create called at once; the
            // fields keep them for later use.
            rainRenderFeature.Create();
            bookRenderFeature = ScriptableObject.CreateInstance<PauseMenuBookRenderFeature>();
            bookRenderFeature.Create();

            cloudMaterial = new Material(Shader.Find("LORRIVEX/Clouds")) { name = "Clouds" };
            // Sets the cloud shader property behind Constants.enableCloudTriCullID to 1.
            cloudMaterial.SetFloat(Constants.enableCloudTriCullID, 1f);
            cloudManager = new GameObject("Clouds").AddComponent<CloudManager>();
            Host.Set(cloudManager, "cloudMaterial", cloudMaterial);

            waterManager = new GameObject("Water").AddComponent<WaterManager>();
            Host.Set(waterManager, "size", HeightfieldSize);
            Host.Set(waterManager, "windowSize", 32);

            var groundCover = new GameObject("Ground cover");
            var groundListener = groundCover.AddComponent<CameraChunkChangeListener>();
            // Ground cover pairs HeightfieldMeshes with its own chunk listener; its one mesh entry
            // is an empty EnvironmentMesh named Grass.
            heightfieldMeshes = groundCover.AddComponent<HeightfieldMeshes>();
            var grass = ScriptableObject.CreateInstance<EnvironmentMesh>();
            grass.name = "Grass";
            Host.Set(heightfieldMeshes, "meshes", new[] { grass });
            Host.Set(heightfieldMeshes, "chunkListener", groundListener);

            terrainLifecycle = new GameObject("Terrain lifecycle").AddComponent<TerrainLifecycle>();
        }

        private static GameObject NightUi(string name, Transform parent)
        {
            // The RectTransform is given at creation, so each object is a UI object from the
            // start.
            var ui = new GameObject(name, typeof(RectTransform));
            // A null parent leaves the object at the scene root, which is how the canvases are
            // made.
            if (parent != null)
            {
                // false keeps the local position, rotation and scale rather than the world ones.
                ui.transform.SetParent(parent, false);
            }

            return ui;
        }

        private static GameObject NightMovie(string name, Transform prefabs)
        {
            var movie = NightUi(name, prefabs);
            // Movie frames use a 4 × 4 texture named like the movie.
            movie.AddComponent<RawImage>().texture = NightTexture(name, 4);
            return movie;
        }

        private static Texture2D NightTexture(string name, int size)
        {
            return new Texture2D(size, size) { name = name };
        }

        private static Sprite NightIcon(string name)
        {
            // The sprite rect is 8 × 8, matching the 8 × 8 texture made here; a larger rect would
            // not fit the texture. The pivot is the centre.
            return Sprite.Create(NightTexture(name, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        }

        private static AudioGroup NightAudio(string name)
        {
            var group = ScriptableObject.CreateInstance<AudioGroup>();
            group.name = name;
            // 22050 samples at 44100 Hz, one channel: each group holds a single half-second clip.
            group.clips = new[] { AudioClip.Create(name, 22050, 1, 44100, false) };
            return group;
        }
    }
}
