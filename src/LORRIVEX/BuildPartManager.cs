/*
 * Keeps the build part templates and the finished parts built from them, each with its spawned
 * prefab and the static collision boxes made from its template's shapes. It writes the finished
 * parts and the build plan manager's active plans into one world save section. On load it reads
 * and checks the whole section before it tears down the current parts and plans and rebuilds both.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LORRIVEX
{
    public class BuildPartManager : MonoBehaviour, IWorldSerializationParticipant
    {
        private const string WorldSerializationSectionId = "build.parts";

        /// <summary>
        /// One finished part: its placement, which is written back out on save, and what to destroy
        /// and remove on load.
        /// </summary>
        private sealed class BuiltPart
        {
            public int templateIndex;
            public Vector3Int gridPosition;
            public BuildPart.Rotation rotation;
            public GameObject instance;
            /// <summary>
            /// Ids returned by CreateStaticBox, one per collision shape of the template.
            /// </summary>
            public readonly List<int> blockIds = new List<int>();
        }

        [SerializeField] private List<BuildPart> buildPartTemplates = new List<BuildPart>();

        private readonly List<BuiltPart> _builtParts = new List<BuiltPart>();

        public IReadOnlyList<BuildPart> BuildPartTemplates => buildPartTemplates;

        /// <summary>
        /// Returns -1 when the part is not in the template list.
        /// </summary>
        public int IndexOf(BuildPart part) => buildPartTemplates.IndexOf(part);

        public void CreateBuildPart(int templateIndex, Vector3Int gridPosition, BuildPart.Rotation rotation)
        {
            BuildPart part = buildPartTemplates[templateIndex];
            Matrix4x4 placement = part.GetPlacementMatrix(gridPosition, rotation);
            var built = new BuiltPart
            {
                templateIndex = templateIndex,
                gridPosition = gridPosition,
                rotation = rotation,
                instance = Instantiate(part.prefab, placement.GetPosition(), placement.rotation, transform)
            };
            foreach (Matrix4x4 shape in part.collisionShapes)
            {
                // placement * shape turns a part-space box into world space; the box's full size
                // is its scale, passed on as lossyScale.
                Matrix4x4 collision = placement * shape;
                built.blockIds.Add(World.box3DManager.CreateStaticBox(collision.GetPosition(), collision.rotation, collision.lossyScale,
                    CPUCollisionType.DEFAULT, BuildPlanManager.CreateCollisionBlock(collision)));
            }

            _builtParts.Add(built);
        }

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            serializer.Register(WorldSerializationSectionId, this, WorldSerializationOrder.BuildParts, SaveWorldSerialization, LoadWorldSerialization);
        }

        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.WriteSerializationMagic(writer, 'B', 'L', 'D');
                // After the magic comes an int count and then count records of five Int32s (20
                // bytes) for built parts, then the same again for plans. Two parts and one plan
                // take 4 + 40 + 4 + 20 = 68 bytes.
                writer.Write(_builtParts.Count);
                foreach (BuiltPart built in _builtParts)
                {
                    WritePlacement(writer, built.templateIndex, built.gridPosition, built.rotation);
                }

                IReadOnlyList<BuildPlanManager.BuildPlan> plans = World.buildPlanManager.ActiveBuildPlans;
                writer.Write(plans.Count);
                foreach (BuildPlanManager.BuildPlan plan in plans)
                {
                    WritePlacement(writer, plan.templateIndex, plan.gridPosition, plan.rotation);
                }
            }

            yield break;
        }

        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            List<BuildPlanManager.BuildPlan> parts;
            List<BuildPlanManager.BuildPlan> plans;
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.ReadSerializationMagic(reader, stream, 'B', 'L', 'D', "build part section");
                parts = ReadPlacements(reader);
                plans = ReadPlacements(reader);
                // Trailing bytes mean the counts do not match what was written.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("The build part section contains trailing data.");
            }

            foreach (BuiltPart built in _builtParts)
            {
                Destroy(built.instance);
                // Boxes are removed by the ids kept at build time.
                built.blockIds.ForEach(World.box3DManager.RemoveBox);
            }

            _builtParts.Clear();
            // Removal runs over a snapshot of the active plans rather than over the list
            // ActiveBuildPlans returns.
            var running = new List<BuildPlanManager.BuildPlan>(World.buildPlanManager.ActiveBuildPlans);
            running.ForEach(World.buildPlanManager.RemoveBuildPlan);
            // Rebuilt parts get fresh instances and box ids; only placements were saved.
            parts.ForEach(part => CreateBuildPart(part.templateIndex, part.gridPosition, part.rotation));

            // The saved plans were let through when they were placed, so no overlap refuses them now.
            foreach (BuildPlanManager.BuildPlan plan in plans)
            {
                if (!World.buildPlanManager.CreateBuildPlan(plan.templateIndex, plan.gridPosition, plan.rotation, float.MaxValue))
                    throw new InvalidDataException("The build part section holds a plan that cannot be placed.");
            }

            // A built station part makes its station in Start, and the replaced parts go at the end of the frame: the
            // stations section, next, finds the stations as they are after this load.
            yield return null;
        }

        private static void WritePlacement(BinaryWriter writer, int templateIndex, Vector3Int gridPosition, BuildPart.Rotation rotation)
        {
            writer.Write(templateIndex);
            writer.Write(gridPosition.x);
            writer.Write(gridPosition.y);
            writer.Write(gridPosition.z);
            // Rotation is stored as its enum number, 0 to 3.
            writer.Write((int)rotation);
        }

        private List<BuildPlanManager.BuildPlan> ReadPlacements(BinaryReader reader)
        {
            // A zero or negative count reads no records.
            int count = reader.ReadInt32();
            var placements = new List<BuildPlanManager.BuildPlan>();
            for (int i = 0; i < count; i++)
            {
                // Initializer reads run in source order, matching the write order of
                // WritePlacement; BuildPlan only carries the placement here.
                var placement = new BuildPlanManager.BuildPlan
                {
                    templateIndex = reader.ReadInt32(),
                    gridPosition = new Vector3Int(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()),
                    rotation = (BuildPart.Rotation)reader.ReadInt32()
                };
                // The uint cast sends negative rotations above Deg270: -1 becomes 4294967295 and
                // is refused, as is 4.
                if (placement.templateIndex < 0 || placement.templateIndex >= buildPartTemplates.Count
                    || buildPartTemplates[placement.templateIndex] == null || (uint)placement.rotation > (uint)BuildPart.Rotation.Deg270)
                    throw new InvalidDataException("The build part section names a part that is not buildable.");

                placements.Add(placement);
            }

            return placements;
        }
    }
}
