/*
 * Shows a world-space canvas for one rigid while the player's hand hovers it and the main camera
 * is within showDistance, turning the canvas each frame to face along the camera's view. The
 * hand's grab attempts on that rigid are forwarded to a UnityEvent. Events come from the static
 * PlayerController.hand and are matched to this rigid by id, not by reference. The rigid is frozen
 * in Start and frozen again in every LateUpdate where it is not carried.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace LORRIVEX
{
    /// <summary>
    /// Shows a hidden world canvas only while the hand reports that this rigid
    /// transform is the hovered object.
    /// </summary>
    public class RigidWorldCanvas : MonoBehaviour
    {
        [SerializeField] private Canvas worldCanvas;
        [SerializeField] private RigidTransform rigidTransform;
        /// <summary>
        /// Compared in squared form, so the default of 6 shows the canvas within a squared distance
        /// of 36.
        /// </summary>
        [SerializeField, Min(0f)] private float showDistance=6f;
        [SerializeField] private UnityEvent onGrabAttempted;

        /// <summary>
        /// Lets Subscribe skip a hand it is already attached to, and lets Unsubscribe detach from
        /// the same instance it attached to.
        /// </summary>
        private HandService subscribedHand;
        /// <summary>
        /// Held so that only one hover loop runs at a time and it can be stopped on exit or
        /// disable.
        /// </summary>
        private Coroutine hoverCoroutine;

        private void Awake()
        {
            SetCanvasEnabled(false);
        }

        private void OnEnable()
        {
            // The static hand may still be null here; Start tries again.
            Subscribe();
        }

        private void Start()
        {
            // Retries in case the hand was not set during OnEnable; Subscribe returns early if
            // already attached to the same hand.
            Subscribe();
            rigidTransform.SetFrozen(true);
        }

        private void LateUpdate()
        {
            // Frozen again once a carry ends or the rigid is enabled again, which both unfreeze it.
            if (!rigidTransform.IsCarried) rigidTransform.SetFrozen(true);
        }

        private void OnDisable()
        {
            Unsubscribe();
            StopHoverCoroutine();
            SetCanvasEnabled(false);
        }

        private void Subscribe()
        {
            HandService hand = PlayerController.hand;
            // If the static hand has changed, the handlers move from the old hand to the new one.
            if (hand == null || subscribedHand == hand) return;

            Unsubscribe();
            subscribedHand = hand;
            subscribedHand.onRigidHoverEnter += OnRigidHoverEnter;
            subscribedHand.onRigidHoverExit += OnRigidHoverExit;
            subscribedHand.onRigidGrabAttempted += OnRigidGrabAttempted;
        }

        private void Unsubscribe()
        {
            if (subscribedHand == null) return;

            subscribedHand.onRigidHoverEnter -= OnRigidHoverEnter;
            subscribedHand.onRigidHoverExit -= OnRigidHoverExit;
            subscribedHand.onRigidGrabAttempted -= OnRigidGrabAttempted;
            subscribedHand = null;
        }

        private void OnRigidGrabAttempted(RigidTransform rigid)
        {
            // Matching is by id, so any RigidTransform carrying the same id triggers the event.
            if (rigid == null || rigidTransform == null || rigid.id != rigidTransform.id) return;
            onGrabAttempted?.Invoke();
        }

        private void OnRigidHoverEnter(RigidTransform rigid)
        {
            if (rigid == null || rigidTransform == null || rigid.id != rigidTransform.id) return;

            StopHoverCoroutine();
            // Restarted so a repeated hover enter never leaves two loops writing to the canvas.
            hoverCoroutine = StartCoroutine(UpdateCanvasWhileHovered(rigid.id));
        }

        private void OnRigidHoverExit(RigidTransform rigid)
        {
            if (rigid == null || rigidTransform == null || rigid.id != rigidTransform.id) return;

            StopHoverCoroutine();
            SetCanvasEnabled(false);
        }

        private IEnumerator UpdateCanvasWhileHovered(int rigidId)
        {
            // Ends only if the rigid is destroyed or its id changes; being out of range just hides
            // the canvas.
            while (rigidTransform != null && rigidTransform.id == rigidId)
            {
                Camera cam = Camera.main;
                bool show=cam!=null && (cam.transform.position-rigidTransform.position).sqrMagnitude<=showDistance*showDistance;
                SetCanvasEnabled(show);
                // Faces along the camera-to-canvas direction, so the canvas's forward axis points
                // away from the viewer.
                if(show&&worldCanvas!=null)worldCanvas.transform.rotation=Tools.SafeLookRotation(worldCanvas.transform.position-cam.transform.position,Vector3.up);
                yield return null;
            }

            // Reached only when the loop ends by itself, not when StopHoverCoroutine stops it.
            SetCanvasEnabled(false);
            hoverCoroutine = null;
        }

        private void StopHoverCoroutine()
        {
            if (hoverCoroutine == null) return;

            StopCoroutine(hoverCoroutine);
            hoverCoroutine = null;
        }

        private void SetCanvasEnabled(bool enabled)
        {
            // With no canvas assigned, showing and hiding do nothing.
            if (worldCanvas != null) worldCanvas.enabled = enabled;
        }
    }
}
