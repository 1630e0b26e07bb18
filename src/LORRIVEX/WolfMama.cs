using System.Collections;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The wolf that protects the children. Her body is this GameObject and its Animator; a fake creature instance stands
    /// for her among the GPU creatures, and her body stands where that instance is tracked.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public class WolfMama : MonoBehaviour
    {
        /// <summary>The state she walks in; every other state keeps her still.</summary>
        internal const string LocomotionState = "locomotion";

        [SerializeField, Min(0f)] private float movementBlendSpeed = 4f;
        [Tooltip("The scare state, and when in it her roar lands (its animation event) and scares the attackers.")]
        [SerializeField] private string scareState = "standing_scare";
        [SerializeField, Min(0f)] private float scareEventTime = 0.6f;

        private Animator _animator;
        private Handle _handle = Handle.Null;
        private float _movementAlpha = 1f;
        private Coroutine _scareEvent;

        /// <summary>The wolf in the scene, or null.</summary>
        public static WolfMama ActiveInstance { get; private set; }

        /// <summary>How much the wolf is moving, from 0 (still) to 1: it eases towards 1 in her locomotion state.</summary>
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
            _movementAlpha = Mathf.MoveTowards(_movementAlpha, target, movementBlendSpeed * Time.deltaTime);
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

        /// <summary>Turns the wolf's forward towards <paramref name="direction"/> at <paramref name="speed"/>.</summary>
        public void LerpTransformForward(Vector3 direction, float speed)
        {
            if (direction.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction, Vector3.up),
                    1f - Mathf.Exp(-speed * Time.deltaTime));
            }
        }

        /// <summary>
        /// Plays the animator state <paramref name="stateName"/>; <paramref name="bodyState"/> is the pose it plays in, all
        /// on her one layer. The scare state raises its roar event.
        /// </summary>
        public void PlayAnimation(string stateName, BodyState bodyState)
        {
            _animator.Play(stateName, 0);
            if (_scareEvent != null)
            {
                StopCoroutine(_scareEvent);
            }

            _scareEvent = stateName == scareState ? StartCoroutine(ScareEvent()) : null;
        }

        /// <summary>The handle of the wolf's fake creature instance; false when it has none.</summary>
        public bool TryGetHandle(out Handle handle)
        {
            handle = _handle;
            return World.lorrivex != null && World.lorrivex.IsHandleValid(_handle);
        }

        /// <summary>The scare animation's event, <see cref="scareEventTime"/> into the state.</summary>
        private IEnumerator ScareEvent()
        {
            yield return new WaitForSeconds(scareEventTime);
            _scareEvent = null;
            WolfMamaProtectBehavior protect = GetComponent<WolfMamaProtectBehavior>();
            if (protect != null)
            {
                protect.TriggerScareAttackers();
            }
        }
    }
}
