// Stand-in for Unity: URP's renderer features and passes; nothing renders, so features add passes only when called.
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        AfterRenderingOpaques = 300,
        BeforeRenderingTransparents = 450,
        AfterRenderingPostProcessing = 600,
    }

    public struct RenderingData { }

    // The camera's color and depth targets; the handles are valid and have no texture behind them.
    public class UniversalResourceData
    {
        public TextureHandle activeColorTexture { get; } = new TextureHandle(1);
        public TextureHandle activeDepthTexture { get; } = new TextureHandle(2);
    }

    public class UniversalCameraData
    {
        public Camera camera;
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRenderer
    {
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject, System.IDisposable
    {
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
    }
}
