/*
 * Wires the axe, shovel and grass harvesting into the scene. Both tools work through the main
 * camera and share the tree mesh array, and the shovel draws through a grid helper. A meadow grass
 * item is added for harvesting, and the effects texture marks where grass grows.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;

namespace Example
{
    public partial class SceneBuilder
    {
        public GrassHarvestController grassHarvest;
        public GridHelper gridHelper;

        private const int MeadowHalfSize = 16;

        private void BuildTools()
        {
            // One array serves as the axe's choppable trees and the shovel's collision meshes.
            var choppable = new[] { treeMesh };
            Host.Set(axeTool, "camera", mainCamera);
            Host.Set(axeTool, "choppableTrees", choppable);
            Host.Set(axeTool, "chopAudioGroup", NightAudio("Chop"));
            Host.Set(axeTool, "treeFellAudioGroup", NightAudio("Tree fell"));

            gridHelper = new GameObject("Grid helper").AddComponent<GridHelper>();
            Host.Set(gridHelper, "buildPlanHeightfieldMaterial", new Material(Shader.Find("LORRIVEX/BuildPlanHeightfield")) { name = "Grid" });
            Host.Set(gridHelper, "buildPlanHeightfieldMesh", new Mesh { name = "Grid" });
            Host.Set(shovelTool, "camera", mainCamera);
            Host.Set(shovelTool, "gridHelper", gridHelper);
            Host.Set(shovelTool, "collisionMeshes", choppable);
            Host.Set(shovelTool, "digStartAudioGroup", NightAudio("Dig"));
            Host.Set(shovelTool, "digDumpAudioGroup", NightAudio("Dump"));

            // Meadow grass is a 0.3 cube item under the same inactive prefab root as the log,
            // appended to the manager's prefab list.
            GameObject meadowGrassPrefab = ItemPrefab("Meadow grass", logPrefab.transform.parent, new Vector3(0.3f, 0.3f, 0.3f), 0.6f);
            Host.Get<List<GameObject>>(rigidTransformManager, "prefabs").Add(meadowGrassPrefab);
            Host.Set(meadowGrassPrefab.GetComponent<RigidTransform>(), "selfMaterial", ConstructionMaterial.GRASS);
            grassHarvest = playerController.gameObject.AddComponent<GrassHarvestController>();
            Host.Set(grassHarvest, "meadowGrassPrefab", meadowGrassPrefab);
            Host.Set(grassHarvest, "grassRipAudioGroup", NightAudio("Grass rip"));

            // One pixel per cell, centred on the origin: red is the cull value (0 is grass), green the mask.
            var effects = new Texture2D(HeightfieldSize, HeightfieldSize, TextureFormat.RGBA32, false);
            for (int z = 0; z < HeightfieldSize; z++)
            {
                for (int x = 0; x < HeightfieldSize; x++)
                {
                    // HeightfieldSize / 2 is integer 64, so grass needs |x - 63.5| < 16: x = 48
                    // gives 15.5 and is grass, x = 47 gives 16.5 and is not. That makes pixels
                    // 48..79 on each axis a 32 × 32 square, world -16..15.
                    bool grass = Mathf.Abs(x - HeightfieldSize / 2 + 0.5f) < MeadowHalfSize && Mathf.Abs(z - HeightfieldSize / 2 + 0.5f) < MeadowHalfSize;
                    // Grass pixels are all zero; the rest are red with full alpha.
                    effects.SetPixel(x, z, grass ? Color.clear : Color.red);
                }
            }

            Host.Set(singleplayer, "effectsTexture", effects);
        }
    }
}
