/*
 * Adds a URP render-graph pass that lets WeatherManager.ActiveInstance draw rain for each camera.
 * The pass is queued only on frames when an active weather manager reports rain. Its render
 * function calls back into that manager with the pass's command buffer and camera.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LORRIVEX
{
    public sealed class WeatherRainRenderFeature : ScriptableRendererFeature
    {
        [SerializeField] private RenderPassEvent renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;

        private RainPass _pass;

        public override void Create()
        {
            _pass = new RainPass { renderPassEvent = renderPassEvent };
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (WeatherManager.ActiveInstance != null && WeatherManager.ActiveInstance.IsRaining)
            {
                renderer.EnqueuePass(_pass);
            }
        }

        private sealed class RainPass : ScriptableRenderPass
        {
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                Camera camera = frameData.Get<UniversalCameraData>().camera;
                if (camera == null)
                {
                    return;
                }

                using IUnsafeRenderGraphBuilder builder = renderGraph.AddUnsafePass<PassData>("WeatherRain", out PassData passData);
                passData.camera = camera;
                // The pass declares no attachments or outputs, and render graph may cull such
                // passes, so culling is turned off. Global state changes are allowed because the
                // drawing runs through the manager's own commands.
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                // The lambda is static, so the camera has to travel in passData. The manager is
                // read again when the pass executes, so if it is gone by then, nothing is drawn.
                builder.SetRenderFunc(static (PassData data, UnsafeGraphContext context) =>
                {
                    WeatherManager.ActiveInstance?.RenderForCamera(context.cmd, data.camera);
                });
            }
        }

        private sealed class PassData
        {
            public Camera camera;
        }
    }
}
