/*
 * Describes one kind of animated, spawnable instance as an asset: distance-keyed meshes, animation
 * frame ranges with events, a play graph, motion sets, audio, and movement and health defaults.
 * audioGroups and animationsByType are indexed by the integer values of AudioGroupEnum and
 * AnimationEnum. OnValidate resizes both arrays to the enum lengths, and the getters still
 * bounds-check, returning null or an empty string when an index is out of range.
 * GetMinBlendshapeVertexCountForMesh finds how many leading vertices any blend-shape frame moves.
 */
using Box3d;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class Template : ScriptableObject
    {
        public SpawnGroup[] spawnGroups;
        public Texture2D texture;
        public Material material;
        public Faction faction;

        [System.Serializable]
        public class TemplateMesh
        {
            public Mesh mesh;
            public int blendshapeVertexCount;
            public bool highQualityAnimations;
            public float distance = 3.0f;
        }

        [System.Serializable]
        public class AnimationEvent
        {
            public string name;
            public int localTriggerFrame;
        }

        [System.Serializable]
        public class AnimationData
        {
            public string name;
            public int start;
            public int end;
            public AnimationEvent[] animationEvents;
            public bool allowLookTarget;
            public bool allowMovement;
            public bool cluster;
        }

        [System.Serializable]
        public class PlayNode
        {
            public int animationIndex;
            public int[] nextNodes;
        }

        [System.Serializable]
        public class MotionSet
        {
            public string idleAnimationName;
            public string walkAnimationName;
            public string runAnimationName;
        }

        public AnimationData[] animations;
        public BlendshapeSet[] blendshapeSets;
        public bool disableAnimations;
        /// <summary>
        /// Starts with one entry whose distance is 3 and whose mesh is unset. GetPrimaryMesh skips
        /// such entries.
        /// </summary>
        public List<TemplateMesh> templateMeshes = new()
        {
            new() { distance = 3.0f }
        };
        public bool chunkCullable = false;
        public bool bigObject = false;
        public float minOcclusionDistance = 10.0f;
        public float lookTargetLerpSpeed = 8.0f;
        public float lookTargetStateChangeSpeed = 0.05f;
        public int boneCount = 64;
        public int frameCount = 300;
        public int rootBoneIndex;
        public int lookAtBoneIndex;
        public int lookAtBoneChildBoneEndIndex = -1;
        public Vector3 lookAtBoneBindPos = Vector3.zero;
        public PlayNode[] playGraph;
        public int idleAnimationCount = 2;
        /// <summary>
        /// The range only limits inspector input; nothing in this class clamps the value in code.
        /// </summary>
        [Range(0, 1.0f)] public float idleAnimationProbability = 0.05f;
        public MotionSet[] motionSets;
        public string[] animationIdleAnimations = new string[0];

        /// <summary>
        /// Sized from the enum count when the asset instance is created. EnsureAudioGroups corrects
        /// the size if the enum changes later.
        /// </summary>
        public AudioGroup[] audioGroups = new AudioGroup[AudioGroupCount];
        public AudioGroup pickupAudioGroup;
        public AudioGroup throwAudioGroup;

        public Animator carryProxy;

        [Header("Movement")]
        [Range(0, 3)]
        public byte speedIndex;
        public float minWalkSpeed = 1.0f;
        public float minRunSpeed = 4.0f;
        /// <summary>
        /// A byte, limited to 1–15 in the inspector.
        /// </summary>
        [Range(1, 15)] public byte startHealth = 10;
        public bool startHungry;
        [Tooltip("Used for max combat enemy distance and commands.")]
        [SerializeField] public float maxCommandDistance = 10.0f;
        public string blendshapePhonemeA;
        public string blendshapePhonemeE;
        public string blendshapePhonemeO;

        public string[] animationsByType = new string[AnimationCount];

        /// <summary>
        /// Both counts are computed by reflection on every access. Indexing by enum works only
        /// while the enum values run from 0 without gaps; any value at or above the count falls
        /// outside the arrays.
        /// </summary>
        public static int AudioGroupCount => Enum.GetValues(typeof(AudioGroupEnum)).Length;
        public static int AnimationCount => Enum.GetValues(typeof(AnimationEnum)).Length;

        /// <summary>
        /// Unity calls this in the editor, on load and when the inspector changes the asset, so
        /// both arrays follow enum size changes.
        /// </summary>
        private void OnValidate()
        {
            EnsureAudioGroups();
            EnsureAnimationsByType();
        }

        /// <summary>
        /// A null array gets a fresh one. Otherwise Array.Resize keeps the existing entries up to
        /// the new length, drops extra entries when shrinking, and leaves added slots null.
        /// </summary>
        public void EnsureAudioGroups()
        {
            if (audioGroups == null)
            {
                audioGroups = new AudioGroup[AudioGroupCount];
                return;
            }

            if (audioGroups.Length != AudioGroupCount)
            {
                Array.Resize(ref audioGroups, AudioGroupCount);
            }
        }

        public AudioGroup GetAudioGroup(AudioGroupEnum audioGroupEnum)
        {
            // For example, if the enum grew to 5 values while the array still holds 3, a value of
            // 4 returns null instead of throwing.
            int index = (int)audioGroupEnum;
            if (index < 0 || index >= audioGroups.Length)
            {
                return null;
            }

            return audioGroups[index];
        }

        public void EnsureAnimationsByType()
        {
            if (animationsByType == null)
            {
                animationsByType = new string[AnimationCount];
                return;
            }

            if (animationsByType.Length != AnimationCount)
            {
                Array.Resize(ref animationsByType, AnimationCount);
            }
        }

        /// <summary>
        /// Out-of-range values give an empty string, but an in-range slot can still be null, for
        /// example one added by Array.Resize.
        /// </summary>
        public string GetAnimationName(AnimationEnum animationEnum)
        {
            int index = (int)animationEnum;
            if (index < 0 || index >= animationsByType.Length)
            {
                return string.Empty;
            }

            return animationsByType[index];
        }

        /// <summary>
        /// Returns the first entry that has a mesh, which need not be the first list entry. Returns
        /// null when no entry has one.
        /// </summary>
        public Mesh GetPrimaryMesh()
        {
            if (templateMeshes == null)
            {
                return null;
            }

            for (int i = 0; i < templateMeshes.Count; i++)
            {
                TemplateMesh templateMesh = templateMeshes[i];
                if (templateMesh != null && templateMesh.mesh != null)
                {
                    return templateMesh.mesh;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns one past the highest vertex index that any frame of any blend shape moves by
        /// more than epsilon. Only position deltas are read, because null is passed for normals and
        /// tangents. For example, if the frames move vertices 40–87 and 0–119, the result is 120. A
        /// mesh with no blend shapes or no vertices gives 0.
        /// </summary>
        public static int GetMinBlendshapeVertexCountForMesh(Mesh mesh, float epsilon = 1e-6f)
        {
            if (mesh == null || mesh.blendShapeCount <= 0)
            {
                return 0;
            }

            int vertexCount = mesh.vertexCount;
            if (vertexCount <= 0)
            {
                return 0;
            }

            // Comparing squared lengths avoids a square root. The default of 1e-6 becomes 1e-12.
            float epsilonSqr = epsilon * epsilon;
            // One buffer, sized to the mesh's vertex count, is reused for every frame.
            Vector3[] vertices = new Vector3[vertexCount];
            int maxActiveVertexExclusive = 0;

            for (int blendshapeIndex = 0; blendshapeIndex < mesh.blendShapeCount; blendshapeIndex++)
            {
                int frameCount = mesh.GetBlendShapeFrameCount(blendshapeIndex);
                for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
                {
                    mesh.GetBlendShapeFrameVertices(blendshapeIndex, frameIndex, vertices, null, null);
                    // Starts at -1, so a frame that moves no vertex adds nothing to the maximum.
                    int lastActiveVertex = -1;
                    for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
                    {
                        if (vertices[vertexIndex].sqrMagnitude > epsilonSqr)
                        {
                            lastActiveVertex = vertexIndex;
                        }
                    }

                    maxActiveVertexExclusive = Mathf.Max(maxActiveVertexExclusive, lastActiveVertex + 1);
                }
            }

            return maxActiveVertexExclusive;
        }

        [System.Serializable]
        public class BlendshapeSet
        {
            public string name;
            public string[] blendshapeNames;
        }

        public Template() // Called when a new instance is created (polulates arrays with initial values)
        {
            // All four entries start null.
            blendshapeSets = new BlendshapeSet[4];
        }
    }
}
