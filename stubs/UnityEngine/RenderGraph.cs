// Stand-in for Unity: the RenderGraph API; passes are declared and recorded nothing, their command buffers draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // The frame's data, one item per type, created on first use.
    public class ContextContainer
    {
        private readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

        public T Get<T>() where T : class, new()
        {
            if (!items.TryGetValue(typeof(T), out object item)) items[typeof(T)] = item = new T();
            return (T)item;
        }
    }

    public class RasterCommandBuffer
    {
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
    }

    public class UnsafeCommandBuffer
    {
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
            int instanceCount = 1, MaterialPropertyBlock properties = null) { }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { Write = 2, ReadWrite = 3 }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    // A handle to a texture of the graph; the stand-in has no textures behind it.
    public readonly struct TextureHandle
    {
        private readonly int id;
        internal TextureHandle(int id) { this.id = id; }
        public bool IsValid() => id != 0;
    }

    public struct RasterGraphContext { public RasterCommandBuffer cmd; }
    public struct UnsafeGraphContext { public UnsafeCommandBuffer cmd; }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseAllGlobalTextures(bool enable);
        void AllowGlobalStateModification(bool value);
        void AllowPassCulling(bool value);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new();
    }

    // The GPU is a device: passes are added and never executed.
    public class RenderGraph
    {
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }

        private sealed class Builder : IRasterRenderGraphBuilder, IUnsafeRenderGraphBuilder
        {
            public void UseAllGlobalTextures(bool enable) { }
            public void AllowGlobalStateModification(bool value) { }
            public void AllowPassCulling(bool value) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new() { }
            /// <summary>
            /// Dispose does nothing here. In Unity, disposing the builder is what ends the pass
            /// setup and adds the pass to the graph.
            /// </summary>
            public void Dispose() { }
        }
    }
}
