/*
 * Builds the scene's building setup in code. It makes two build parts: a log wall, and a plank bed
 * that carries a station. It adds the part, plan and static-render managers on one object, the
 * blueprint menu with its button and requirement templates, and the plan requirement icons. It
 * also adds a tutorial manager, and the blueprint and mallet tools on the player's tool list. Part
 * makes each BuildPart asset. BuildBuildParts then hands parts, UI and managers to one another
 * through Host.Set, so each object must exist before the step that wires it in.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public partial class SceneBuilder
    {
        public BuildPartManager buildPartManager;
        public BuildPlanManager buildPlanManager;
        public StaticRenderer staticRenderer;
        public BuildPartUI buildPartUI;
        public BuildPartIcons buildPartIcons;
        public TutorialManager tutorialManager;
        public BuildPart wallPart;
        public BuildPart bedPart;
        public BlueprintTool blueprintTool;
        public MalletTool malletTool;

        private void BuildBuildParts()
        {
            // Prefabs live under an inactive root, as assets that are not in the scene; their clones are active.
            var prefabs = new GameObject("Build part prefabs");
            prefabs.SetActive(false);

            // A wall three cells long, half a cell thick across the middle of its cells, and a bed of two by two cells.
            wallPart = Part("Wall", prefabs.transform, new Vector3(1.5f, 1f, 0.5f), new Vector3(3f, 2f, 0.5f), ConstructionMaterial.LOG, 3);
            // The bed's centre (1, 0.3, 1) and size (2, 0.6, 2) put its box from 0 to 2 in x and z
            // and from 0 to 0.6 in y; four planks build it.
            bedPart = Part("Bed", prefabs.transform, new Vector3(1f, 0.3f, 1f), new Vector3(2f, 0.6f, 2f), ConstructionMaterial.PLANK, 4);
            var bedStationPlace = new GameObject("Station");
            bedStationPlace.transform.SetParent(bedPart.prefab.transform, false);
            // Parented to the bed prefab, the station comes with every copy of the bed and sits at
            // the middle of its top face.
            bedStationPlace.transform.localPosition = new Vector3(1f, 0.6f, 1f);
            var bedPartStation = bedStationPlace.AddComponent<LORRIVEXStationObject>();
            Host.Set(bedPartStation, "template", bedStationTemplate);
            // The station box is 2.2 × 1.2 × 2.2, a little wider than the bed's 2 × 2 footprint
            // and twice its 0.6 height.
            Host.Set(bedPartStation, "boxSize", new Vector3(2.2f, 1.2f, 2.2f));

            var building = new GameObject("Building");
            buildPartManager = building.AddComponent<BuildPartManager>();
            // The template list holds only these two parts, so wall and bed must be made above
            // before it is set.
            Host.Set(buildPartManager, "buildPartTemplates", new List<BuildPart> { wallPart, bedPart });
            staticRenderer = building.AddComponent<StaticRenderer>();
            buildPlanManager = building.AddComponent<BuildPlanManager>();
            Host.Set(buildPlanManager, "staticRenderer", staticRenderer);
            Host.Set(buildPlanManager, "constructionAudioGroup", NightAudio("Construct"));

            var canvas = NightUi("Building canvas", null);
            canvas.AddComponent<Canvas>();
            var menu = NightUi("Blueprint menu", canvas.transform);
            menu.SetActive(false);
            buildPartUI = menu.AddComponent<BuildPartUI>();
            Host.Set(buildPartUI, "gridLayoutContainer", NightUi("Grid", menu.transform).AddComponent<GridLayoutGroup>());
            // A one-channel clip of 2205 samples at 44100 Hz lasts 0.05 s.
            Host.Set(buildPartUI, "openMenuSound", AudioClip.Create("Blueprints", 2205, 1, 44100, false));
            // Made under the inactive prefab root, this button is only a template handed to the
            // menu, never shown itself.
            var button = NightUi("Part button", prefabs.transform).AddComponent<BuildPartButton>();
            Host.Set(button, "button", button.gameObject.AddComponent<Button>());
            Host.Set(button, "thumbnail", NightUi("Thumbnail", button.transform).AddComponent<RawImage>());
            Host.Set(button, "title", NightUi("Title", button.transform).AddComponent<TextMeshProUGUI>());
            Host.Set(button, "requirementsContainer", NightUi("Requirements", button.transform).AddComponent<HorizontalLayoutGroup>());
            Host.Set(buildPartUI, "buildPartButtonPrefab", button);
            var requirement = NightUi("Requirement", prefabs.transform).AddComponent<ConstructionRequirementUI>();
            Host.Set(requirement, "iconImage", NightUi("Icon", requirement.transform).AddComponent<Image>());
            Host.Set(requirement, "amountText", NightUi("Amount", requirement.transform).AddComponent<TextMeshProUGUI>());
            Host.Set(buildPartUI, "buildPartRequirementPrefab", requirement);

            buildPartIcons = NightUi("Plan requirements", canvas.transform).AddComponent<BuildPartIcons>();
            var hoverRequirement = NightUi("Plan requirement", prefabs.transform);
            NightUi("Icon", hoverRequirement.transform).AddComponent<Image>().gameObject.AddComponent<LayoutElement>();
            NightUi("Amount", hoverRequirement.transform).AddComponent<TextMeshProUGUI>();
            Host.Set(buildPartIcons, "requirementPrefab", (RectTransform)hoverRequirement.transform);
            Host.Set(buildPartIcons, "materialSprites", new List<Sprite> { NightIcon("Log"), NightIcon("Stone"), NightIcon("Grass"), NightIcon("Plank") });

            tutorialManager = building.AddComponent<TutorialManager>();
            // The tutorial and the blueprint tool both take buildPartUI, so the menu must be built
            // before either.
            Host.Set(tutorialManager, "buildPartUI", buildPartUI);

            blueprintTool = playerController.gameObject.AddComponent<BlueprintTool>();
            Host.Set(blueprintTool, "buildPartUI", buildPartUI);
            malletTool = playerController.gameObject.AddComponent<MalletTool>();
            // AddRange appends, so the blueprint tool and mallet come after the player's existing
            // tools in that list.
            Host.Get<List<Tool>>(playerController, "tools").AddRange(new Tool[] { blueprintTool, malletTool });
        }

        private static BuildPart Part(string name, Transform prefabs, Vector3 center, Vector3 size, ConstructionMaterial material, int amount)
        {
            var part = ScriptableObject.CreateInstance<BuildPart>();
            part.name = name;
            part.displayName = name;
            // An 8 × 8 blank texture named after the part serves as its thumbnail.
            part.thumbnailAsset = NightTexture(name, 8);
            part.prefab = new GameObject(name);
            part.prefab.transform.SetParent(prefabs, false);
            part.constructionRequirements = new[] { new ConstructionRequirement { req = material, amount = amount } };
            // One box collider: the matrix carries the centre as translation, no rotation, and the
            // full size as scale.
            part.collisionShapes.Add(Matrix4x4.TRS(center, Quaternion.identity, size));
            var cells = new List<int2>();
            // Cells cover the size rounded up in x and z from the part's origin: the wall's 3 ×
            // 0.5 gives 3 × 1 cells, (0,0) to (2,0); the bed's 2 × 2 gives four.
            for (int x = 0; x < Mathf.CeilToInt(size.x); x++)
            {
                for (int z = 0; z < Mathf.CeilToInt(size.z); z++)
                {
                    cells.Add(new int2(x, z));
                }
            }

            part.clearTerrainCells = cells.ToArray();
            // The mesh has no vertices; only its bounds, equal to the collision box, give it
            // extent for GetCombinedMeshBounds.
            var mesh = new Mesh { name = name, bounds = new Bounds(center, size) };
            Host.Set(part, "meshes", new[] { new MeshMaterialPair { mesh = mesh, material = new Material(Shader.Find("LORRIVEX/BuildPart")) { name = name } } });
            return part;
        }
    }
}
