/*
 * Plays a random state from idleStates through WolfMama.PlayAnimation after a random delay spent
 * in the locomotion state. Once the animator leaves the chosen idle, whether it ended or another
 * state replaced it, a new delay is drawn. CancelIdleAnimation forces an early return to
 * locomotion.
 */
using UnityEngine;

namespace LORRIVEX
{
    [RequireComponent(typeof(WolfMama))]
    public class WolfMamaIdleBehaviors : MonoBehaviour
    {
        [SerializeField] private string[] idleStates = new string[0];
        [Tooltip("Seconds between idle animations, at random between x and y.")]
        [SerializeField] private Vector2 idleDelay = new Vector2(8f, 20f);

        private WolfMama _wolfMama;
        private Animator _animator;
        private string _idleState;
        private float _timer;

        private void Awake()
        {
            _wolfMama = GetComponent<WolfMama>();
            _animator = GetComponent<Animator>();
            // Float Random.Range includes both ends, so with the default 8 to 20 the first idle
            // comes after 8 to 20 seconds of locomotion.
            _timer = Random.Range(idleDelay.x, idleDelay.y);
        }

        private void Update()
        {
            if (_idleState != null && !_animator.GetCurrentAnimatorStateInfo(0).IsName(_idleState))
            {
                _idleState = null;
                _timer = Random.Range(idleDelay.x, idleDelay.y);
            }

            // Because of short-circuiting, the timer counts down only while no idle is playing and
            // locomotion is current, so time spent in other states does not count toward the
            // delay.
            if (_idleState != null || idleStates.Length == 0
                || !_animator.GetCurrentAnimatorStateInfo(0).IsName(WolfMama.LocomotionState)
                || (_timer -= Time.deltaTime) > 0f)
            {
                return;
            }

            // Integer Random.Range excludes its upper bound, so the index stays in range; the
            // empty array returned above.
            _idleState = idleStates[Random.Range(0, idleStates.Length)];
            _wolfMama.PlayAnimation(_idleState, BodyState.OTHER);
        }

        public void CancelIdleAnimation()
        {
            if (_idleState == null)
            {
                return;
            }

            _idleState = null;
            _timer = Random.Range(idleDelay.x, idleDelay.y);
            // Resets the delay first, then plays locomotion, so the next idle needs a full new
            // wait.
            _wolfMama.PlayAnimation(WolfMama.LocomotionState, BodyState.STANDING);
        }
    }
}
