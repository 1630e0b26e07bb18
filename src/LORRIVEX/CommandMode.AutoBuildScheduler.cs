/*
 * Hands build plans near the player to free pickup workers. Each tick it drops jobs that were
 * cancelled or whose plan is gone. Then, for each unserved plan in range, it picks materials lying
 * near the plan and starts a job if workers can carry them all. The last delivery of a job asks
 * the build plan manager to construct the plan.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class AutoBuildScheduler
    {
        private sealed class Job
        {
            public BuildPlanManager.BuildPlan plan;
            public Vector3 center;
            public List<RigidTransform> materials;
            public PickupJobHandle handle;
            /// <summary>
            /// Counts delivery callbacks; the plan is built when this reaches materials.Count.
            /// </summary>
            public int delivered;
            /// <summary>
            /// Set by a worker cancel or a failed claim; the next Tick removes the job.
            /// </summary>
            public bool cancelled;
        }

        private readonly PickupWorkerScheduler _pickups;
        private readonly float _radius;
        private readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// These scratch lists are reused every tick; StartJob copies _materials because the next
        /// plan overwrites it.
        /// </summary>
        private readonly List<BuildPlanManager.BuildPlan> _plans = new List<BuildPlanManager.BuildPlan>();
        private readonly List<RigidTransform> _candidates = new List<RigidTransform>();
        private readonly List<RigidTransform> _materials = new List<RigidTransform>();
        private readonly List<RigidTransform> _claimMaterials = new List<RigidTransform>();
        private readonly List<PickupJobHandle> _claimJobs = new List<PickupJobHandle>();

        public AutoBuildScheduler(PickupWorkerScheduler pickups, float radius)
        {
            _pickups = pickups;
            _radius = radius;
        }

        public int JobCount => _jobs.Count;

        public Vector3 GetJobHudPosition(int index) => _jobs[index].center;

        public void Tick(Vector3 playerPosition)
        {
            BuildPlanManager plans = World.buildPlanManager;
            if (plans == null || World.rigidTransformManager == null || World.box3DManager == null)
            {
                return;
            }

            for (int i = _jobs.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps indices valid while removing; the handle is read before
                // RemoveAt.
                if (_jobs[i].cancelled || !plans.IsBuildPlanActive(_jobs[i].plan))
                {
                    PickupJobHandle handle = _jobs[i].handle;
                    _jobs.RemoveAt(i);
                    _pickups.CancelWorkersForJob(handle, LORRIVEXGoToAndAct.FailReason.Interrupted);
                }
            }

            plans.GetBuildPlansInSphere(playerPosition, _radius, _plans);
            // Shared by reference across this tick's plans, so one plan's check affects the count
            // seen by the next.
            int availableAgentCount = _pickups.AvailableWorkerCount;
            foreach (BuildPlanManager.BuildPlan plan in _plans)
            {
                // A plan already being supplied, or one whose box has no transform, is skipped.
                if (_jobs.Exists(job => job.plan == plan)
                    || !World.box3DManager.TryGetBoxTransform(plan.boxId, out Vector3 center, out _))
                {
                    continue;
                }

                CollectCandidates(center);
                if (plans.TryGetConstructionMaterials(plan, _candidates, _materials) && _materials.Count > 0
                    && _pickups.CanAssignCompleteJob(_materials, ref availableAgentCount))
                {
                    StartJob(plan, center);
                }
            }
        }

        private void CollectCandidates(Vector3 center)
        {
            _candidates.Clear();
            var single = new RigidTransform[1];
            for (int i = 0; i < World.rigidTransformManager.Count; i++)
            {
                // With a radius of 12, an item 13 units away (169 > 144) is left out; items
                // promised to another job are left out too, so no item serves two plans.
                if (!World.rigidTransformManager.TryGetManagedRigid(i, out RigidTransform rigid)
                    || (rigid.position - center).sqrMagnitude > _radius * _radius
                    || _jobs.Exists(job => job.materials.Contains(rigid)))
                {
                    continue;
                }

                // A carried item counts only when its carriers can take the job on, which needs no other agent.
                single[0] = rigid;
                // Reset for each item, since the call may change it through ref.
                int noAgents = 0;
                if (!rigid.IsCarried || _pickups.CanAssignCompleteJob(single, ref noAgents))
                {
                    _candidates.Add(rigid);
                }
            }
        }

        private void StartJob(BuildPlanManager.BuildPlan plan, Vector3 center)
        {
            // The job is listed before workers are claimed, so a failed claim only marks it and
            // Tick cancels its workers.
            var job = new Job { plan = plan, center = center, materials = new List<RigidTransform>(_materials) };
            job.handle = new PickupJobHandle
            {
                CarryIcon = ScreenIcon.CONSTRUCTING,
                OutlineKind = CommandVisuals.PrimaryOutlineKind.Construction,
                DropoffPosition = center,
                OnDelivered = _ => OnDelivered(job),
                OnCancelled = (_, _) => job.cancelled = true
            };
            _jobs.Add(job);

            _claimMaterials.Clear();
            _claimJobs.Clear();
            foreach (RigidTransform material in job.materials)
            {
                // A material whose job can be attached to an already active worker needs no new
                // worker; the others are claimed together below.
                if (!_pickups.TryAttachJobToActiveWorker(material, job.handle))
                {
                    _claimMaterials.Add(material);
                    _claimJobs.Add(job.handle);
                }
            }

            if (_claimMaterials.Count > 0 && _pickups.TryClaimNewWorkersForJobs(_claimMaterials, _claimJobs) < _claimMaterials.Count)
            {
                job.cancelled = true;
            }
        }

        private void OnDelivered(Job job)
        {
            // With three materials, the first two deliveries return and the third removes the job
            // and builds. If Tick already removed the job, Remove fails and nothing is built.
            if (++job.delivered < job.materials.Count || !_jobs.Remove(job))
            {
                return;
            }

            World.buildPlanManager?.TryConstructBuildPlan(job.plan, job.materials, job.center);
        }
    }
}
