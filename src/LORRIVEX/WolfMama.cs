/*
 * Drives one animated creature through its Animator's base layer. It blends a movement weight
 * toward 1 while the locomotion state is current and toward 0 otherwise. Each frame it copies its
 * position from an entry that World.fakeLORRIVEXManager creates at its pose in Start and deletes
 * in OnDestroy. Playing the scare state starts a timer whose end calls TriggerScareAttackers on a
 * sibling WolfMamaProtectBehavior, and any later PlayAnimation call cancels a timer still pending.
 * The most recently enabled instance is published as ActiveInstance.
 */
using System.Collections;
using UnityEngine;

namespace LORRIVEX
{
    [RequireComponent(typeof(Animator))]
    public class WolfMama : MonoBehaviour
    {
        /// <summary>
        /// Shared with WolfMamaIdleBehaviors, which starts idles only while this state is current
        /// and returns to it on cancel.
        /// </summary>
        internal const string LocomotionState = "locomotion";

        [SerializeField, Min(0f)] private float movementBlendSpeed = 4f;
        [Tooltip("The scare state, and when in it her roar lands (its animation event) and scares the attackers.")]
        [SerializeField] private string scareState = "standing_scare";
        /// <summary>
        /// Seconds of scaled game time from entering the scare state until the scare is triggered.
        /// </summary>
        [SerializeField, Min(0f)] private float scareEventTime = 0.6f;

        private Animator _animator;
        /// <summary>
        /// Stays Handle.Null when no fake manager existed at Start.
        /// </summary>
        private Handle _handle = Handle.Null;
        /// <summary>
        /// Starts at 1 because Start plays the locomotion state.
        /// </summary>
        private float _movementAlpha = 1f;
        private Coroutine _scareEvent;

        public static WolfMama ActiveInstance { get; private set; }

        public float MovementAlpha => _movementAlpha;

        private void Awake()
        {
            _animator = GetComponent<Animator>();
        }

        private void OnEnable()
        {
            ActiveInstance = this;
        }

        private void OnDisable()
        {
            // Clears only if this is still the published instance, so disabling an older copy
            // after a newer one was enabled leaves the newer one published.
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        private void Start()
        {
            _animator.Play(LocomotionState, 0);
            if (World.fakeLORRIVEXManager != null)
            {
                _handle = World.fakeLORRIVEXManager.CreateFakeLORRIVEX(transform.position, transform.rotation);
            }
        }

        private void Update()
        {
            float target = _animator.GetCurrentAnimatorStateInfo(0).IsName(LocomotionState) ? 1f : 0f;
            // Moves by at most movementBlendSpeed per second: at the default 4, a full swing from
            // 0 to 1 takes 0.25 s.
            _movementAlpha = Mathf.MoveTowards(_movementAlpha, target, movementBlendSpeed * Time.deltaTime);
            // Whatever position the fake manager reports overwrites transform.position every
            // frame.
            if (World.fakeLORRIVEXManager != null && World.fakeLORRIVEXManager.TryGetPosition(_handle, out Vector3 position))
            {
                transform.position = position;
            }
        }

        private void OnDestroy()
        {
            if (World.fakeLORRIVEXManager != null)
            {
                World.fakeLORRIVEXManager.DeleteFakeLORRIVEX(_handle);
            }
        }

        public void LerpTransformForward(Vector3 direction, float speed)
        {
            // Skips near-zero directions, which LookRotation cannot turn into a heading.
            if (direction.sqrMagnitude > 1e-6f)
            {
                // The blend 1 − e^(−speed·dt) covers the same share per second at any frame rate:
                // speed 10 at dt 0.1 turns about 63% of the remaining angle.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction, Vector3.up),
                    1f - Mathf.Exp(-speed * Time.deltaTime));
            }
        }

        // Every state plays on her one layer, whatever its bodyState.
        public void PlayAnimation(string stateName, BodyState bodyState)
        {
            _animator.Play(stateName, 0);
            // Any new animation cancels a scare still waiting, so the roar fires only if the scare
            // state is not replaced within scareEventTime.
            if (_scareEvent != null)
            {
                StopCoroutine(_scareEvent);
            }

            _scareEvent = stateName == scareState ? StartCoroutine(ScareEvent()) : null;
        }

        public bool TryGetHandle(out Handle handle)
        {
            handle = _handle;
            // The handle is copied out in every case, but the result is true only when
            // World.lorrivex exists and reports the handle valid.
            return World.lorrivex != null && World.lorrivex.IsHandleValid(_handle);
        }

        private IEnumerator ScareEvent()
        {
            yield return new WaitForSeconds(scareEventTime);
            // Cleared first, since the wait is over and nothing is left to cancel.
            _scareEvent = null;
            WolfMamaProtectBehavior protect = GetComponent<WolfMamaProtectBehavior>();
            // Does nothing when the object has no WolfMamaProtectBehavior.
            if (protect != null)
            {
                protect.TriggerScareAttackers();
            }
        }
    }
}
