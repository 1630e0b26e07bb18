/*
 * URP renderer feature that builds the pause menu book pass once at the configured event and
 * queues it for each camera only while a PauseMenuBook is active.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LORRIVEX
{
    public sealed class PauseMenuBookRenderFeature : ScriptableRendererFeature
    {
        [SerializeField] private RenderPassEvent renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;

        private PauseMenuBookRenderPass _pass;

        public override void Create()
        {
            _pass = new PauseMenuBookRenderPass(renderPassEvent);
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (PauseMenuBook.ActiveInstance != null)
            {
                renderer.EnqueuePass(_pass);
            }
        }
    }
}
