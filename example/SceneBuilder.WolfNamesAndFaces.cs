/*
 * Sets up Wolf Mama, naming and faces. It registers a WolfMama template with lorrivex and makes it
 * the fake manager's default, gives wolfMama's object idle and protect behaviours with a roar, and
 * adds a map manager. BuildNames then makes an event system, a names canvas with a naming input
 * field, and a name label template. BuildFace makes a character whose face mesh carries four
 * blendshapes that the voice component maps phonemes onto, and a voice line to speak.
 */
using System.Collections.Generic;
using LORRIVEX;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    public partial class SceneBuilder
    {
        public Template wolfTemplate;
        public WolfMamaProtectBehavior wolfProtect;
        public AudioGroup roarAudioGroup;
        public LORRIVEXNames names;
        public Transform namesContainer;
        public TMP_InputField namingField;
        public GameObject namingFieldContainer;
        public SkinnedMeshRenderer face;
        public FaceAnimations faceAnimations;
        public CharacterVoice characterVoice;
        public AudioVoiceLine voiceLine;

        private void BuildWolfNamesAndFaces()
        {
            // Fake creatures, Wolf Mama's among them, are instances of her template.
            wolfTemplate = CreateTemplate("WolfMama", Faction.PLAYER);
            // The template array is copied into a list, extended by one entry and written back,
            // since the array itself cannot grow.
            var templates = new List<LORRIVEXTemplateEntry>(Host.Get<LORRIVEXTemplateEntry[]>(lorrivex, "templates"));
            templates.Add(new LORRIVEXTemplateEntry { template = wolfTemplate });
            Host.Set(lorrivex, "templates", templates.ToArray());
            Host.Set(Object.FindFirstObjectByType<FakeLORRIVEXManager>(), "defaultTemplate", wolfTemplate);

            // The WolfMama of the player's part gains her behaviours; her Animator came with her.
            GameObject wolf = wolfMama.gameObject;
            Host.Set(wolf.AddComponent<WolfMamaIdleBehaviors>(), "idleStates", new[] { "sit", "sniff" });
            wolfProtect = wolf.AddComponent<WolfMamaProtectBehavior>();
            roarAudioGroup = ScriptableObject.CreateInstance<AudioGroup>();
            roarAudioGroup.name = "Roar";
            // 22050 samples at 44100 Hz: a half-second mono roar.
            roarAudioGroup.clips = new[] { AudioClip.Create("roar", 22050, 1, 44100, false) };
            Host.Set(wolfProtect, "roarAudioGroup", roarAudioGroup);
            new GameObject("Map").AddComponent<MapManager>();

            BuildNames();
            BuildFace();
        }

        private void BuildNames()
        {
            // The input field needs an EventSystem in the scene to get clicks and key presses.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var canvas = new GameObject("Names canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            namesContainer = UIChild("Labels", canvas.transform).transform;
            namingFieldContainer = UIChild("Naming", canvas.transform);
            namingField = UIChild("Name field", namingFieldContainer.transform).AddComponent<TMP_InputField>();
            // TMP_InputField shows its text through textComponent, so the child TextMeshProUGUI is
            // wired in by hand.
            namingField.textComponent = UIChild("Text", namingField.transform).AddComponent<TextMeshProUGUI>();

            var prefabs = new GameObject("Names prefabs");
            prefabs.SetActive(false);
            // The label template is Name label, then Frame, then Text, kept under an inactive
            // root.
            GameObject label = UIChild("Name label", prefabs.transform);
            UIChild("Text", UIChild("Frame", label.transform).transform).AddComponent<TextMeshProUGUI>();

            names = canvas.AddComponent<LORRIVEXNames>();
            Host.Set(names, "namePrefab", label);
            Host.Set(names, "nameContainer", namesContainer);
            Host.Set(names, "namingField", namingField);
            Host.Set(names, "namingFieldContainer", namingFieldContainer);
        }

        private static GameObject UIChild(string name, Transform parent)
        {
            var child = new GameObject(name, typeof(RectTransform));
            // Unlike NightUi, the parent is always set; false keeps local values.
            child.transform.SetParent(parent, false);
            return child;
        }

        private void BuildFace()
        {
            var mesh = new Mesh { name = "Face" };
            foreach (string shape in new[] { "eyes_closed", "mouth_closed", "mouth_a", "mouth_o" })
            {
                // The mesh has no vertices, so empty delta arrays fit it; each shape gets one
                // frame at weight 100, in the order listed, indices 0 to 3.
                mesh.AddBlendShapeFrame(shape, 100f, new Vector3[0], null, null);
            }

            var character = new GameObject("Character");
            character.transform.position = new Vector3(3.5f, 14f, 3.5f);
            // The face renderer sits on the character root and shares the blendshape mesh;
            // CharacterVoice gets it as smr.
            face = character.AddComponent<SkinnedMeshRenderer>();
            face.sharedMesh = mesh;
            var head = new GameObject("Head");
            head.transform.SetParent(character.transform, false);
            head.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            var eyes = head.AddComponent<SkinnedMeshRenderer>();
            // Two eye materials, right then left, on the head's renderer that FaceAnimations gets
            // as eyeRenderer.
            eyes.sharedMaterials = new[] { new Material(Shader.Find("LORRIVEX/Eye")) { name = "EyeR" }, new Material(Shader.Find("LORRIVEX/Eye")) { name = "EyeL" } };

            faceAnimations = character.AddComponent<FaceAnimations>();
            Host.Set(faceAnimations, "allowHeadAndPupilLookAt", true);
            Host.Set(faceAnimations, "head", head.transform);
            Host.Set(faceAnimations, "eyeRenderer", eyes);

            characterVoice = character.AddComponent<CharacterVoice>();
            Host.Set(characterVoice, "smr", face);
            Host.Set(characterVoice, "defaultMouthBlendshape", "mouth_closed");
            // Each phoneme character picks a mouth shape; mouth_closed is also the default.
            Host.Set(characterVoice, "phonemeBlendshapes", new List<PhonemeBlendshape>
            {
                new PhonemeBlendshape { character = "m", blendshape = "mouth_closed" },
                new PhonemeBlendshape { character = "a", blendshape = "mouth_a" },
                new PhonemeBlendshape { character = "o", blendshape = "mouth_o" },
            });

            voiceLine = ScriptableObject.CreateInstance<AudioVoiceLine>();
            voiceLine.name = "Hello";
            voiceLine.line = AudioClip.Create("hello", 11025, 1, 44100, false);
            // Phonemes "ao" map through the list above to mouth_a then mouth_o; the line clip is
            // 11025 samples at 44100 Hz, 0.25 s.
            voiceLine.phonemes = "ao";
        }
    }
}
