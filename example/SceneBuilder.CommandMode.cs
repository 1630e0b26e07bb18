/*
 * Adds command mode to the scene: the behaviour components commanded creatures run under, the
 * command-mode object with its HUD materials and sounds, a hostile template registered with the
 * instance manager, and a spawner that makes three hostiles once the game starts. Private fields
 * are filled through Host.Set by name. The child template, main camera and template list it uses
 * come from BuildWorld and BuildPlayer, so it runs after them.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using UnityEngine;

namespace Example
{
    public partial class SceneBuilder
    {
        public CommandMode commandMode;
        public LORRIVEXCommandManager commandManager;
        public LORRIVEXAttackBehavior attackBehavior;
        public LORRIVEXSightBehavior sightBehavior;
        public LORRIVEXSmartCombatBehavior smartCombat;
        public OutlineManager outlineManager;
        public Template hostileTemplate;
        public HostileCreatures hostileCreatures;

        private void BuildCommandMode()
        {
            // All five behaviours share one object; the station behaviour is added but kept in no
            // field.
            var behaviours = new GameObject("LORRIVEXBehaviours");
            commandManager = behaviours.AddComponent<LORRIVEXCommandManager>();
            attackBehavior = behaviours.AddComponent<LORRIVEXAttackBehavior>();
            behaviours.AddComponent<LORRIVEXStationBehavior>();
            sightBehavior = behaviours.AddComponent<LORRIVEXSightBehavior>();
            smartCombat = behaviours.AddComponent<LORRIVEXSmartCombatBehavior>();
            outlineManager = new GameObject("Outlines").AddComponent<OutlineManager>();

            commandMode = new GameObject("CommandMode").AddComponent<CommandMode>();
            // Commanded creatures use the child template, and the HUD works through the main
            // camera.
            Host.Set(commandMode, "commandTemplate", childTemplate);
            Host.Set(commandMode, "commandCamera", mainCamera);
            Host.Set(commandMode, "hudQuadMesh", new Mesh { name = "HudQuad" });
            // Six HUD materials, one per command kind, each set into the field named kind +
            // "HudMaterial", e.g. "dropoffHudMaterial"; all use the same shader.
            foreach (string kind in new[] { "dropoff", "goto", "construction", "attack", "pickup", "locked" })
            {
                Host.Set(commandMode, kind + "HudMaterial", new Material(Shader.Find("LORRIVEX/CommandHud")) { name = kind + "Hud" });
            }

            // Each of the nine sound fields gets its own AudioGroup named after the field.
            foreach (string audio in new[]
                     {
                         "commandStartAudio", "commandStopAudio", "dropOffStartAudio", "selectionAddAudio", "selectionRemoveAudio",
                         "commandAttackAudio", "queueAddAudio", "queueRemoveAudio", "commandStationAudio"
                     })
            {
                var group = ScriptableObject.CreateInstance<AudioGroup>();
                group.name = audio;
                // One clip of 4410 samples, mono at 44100 Hz, so 0.1 s long.
                group.clips = new[] { AudioClip.Create(audio, 4410, 1, 44100, false) };
                Host.Set(commandMode, audio, group);
            }

            hostileTemplate = CreateTemplate("Hostile", Faction.HOSTILE);
            // The template array is read, extended and written back, so the player, child and
            // ghost entries from BuildWorld stay in place.
            var templates = new List<LORRIVEXTemplateEntry>(Host.Get<LORRIVEXTemplateEntry[]>(lorrivex, "templates"));
            templates.Add(new LORRIVEXTemplateEntry { template = hostileTemplate });
            Host.Set(lorrivex, "templates", templates.ToArray());

            hostileCreatures = new GameObject("HostileCreatures").AddComponent<HostileCreatures>();
            hostileCreatures.template = hostileTemplate;
            // Three spawn points; HostileCreatures turns them into creatures in Start.
            hostileCreatures.positions = new[] { new Vector3(12.5f, 13f, 12.5f), new Vector3(-10.5f, 8f, 14.5f), new Vector3(6.5f, 12f, -15.5f) };
        }
    }

    // The instance manager takes creatures only once it is awake, so these are made in Start.
    public class HostileCreatures : MonoBehaviour
    {
        public Template template;
        public Vector3[] positions = new Vector3[0];

        /// <summary>
        /// Stays empty until CreateInstances reports the created handles through its callback.
        /// </summary>
        public Handle[] handles = new Handle[0];

        private void Start()
        {
            // One unrotated, unscaled matrix per position; the whole batch goes to CreateInstances
            // with the hostile template's index.
            var matrices = new Matrix4x4[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                matrices[i] = Matrix4x4.TRS(positions[i], Quaternion.identity, Vector3.one);
            }

            World.lorrivex.CreateInstances(matrices, World.lorrivex.GetTemplateIndex(template), created => handles = created);
        }
    }
}
