/*
 * Draws the pause-menu book's skinned mesh straight into the camera's active color target, and
 * into depth when one exists, as a URP render graph raster pass. RecordRenderGraph first checks
 * that the active book, its renderer and the color target are all usable. It then registers a pass
 * whose PassData carries the renderer. At execution, ExecutePass checks the renderer again and
 * draws each non-null shared material as its own submesh.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LORRIVEX
{
    public sealed class PauseMenuBookRenderPass : ScriptableRenderPass
    {
        private const string PassName = "PauseMenuBookRenderPass";

        public PauseMenuBookRenderPass(RenderPassEvent renderPassEvent)
        {
            this.renderPassEvent = renderPassEvent;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            PauseMenuBook bookInstance = PauseMenuBook.ActiveInstance;
            // With no active book, or a disabled one, nothing is recorded for this frame.
            if (bookInstance == null || !bookInstance.isActiveAndEnabled)
            {
                return;
            }

            SkinnedMeshRenderer bookRenderer = bookInstance.BookSkinnedMeshRenderer;
            if (bookRenderer == null || !bookRenderer.gameObject.activeInHierarchy)
            {
                return;
            }

            UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
            TextureHandle colorTarget = resourceData.activeColorTexture;
            TextureHandle depthTarget = resourceData.activeDepthTexture;
            if (!colorTarget.IsValid())
            {
                return;
            }

            using IRasterRenderGraphBuilder builder =
                renderGraph.AddRasterRenderPass<PassData>(PassName, out PassData passData);
            passData.bookRenderer = bookRenderer;

            // ReadWrite keeps the scene already rendered, so the book is drawn over it rather than
            // onto a cleared target.
            builder.SetRenderAttachment(colorTarget, 0, AccessFlags.ReadWrite);
            if (depthTarget.IsValid())
            {
                builder.SetRenderAttachmentDepth(depthTarget, AccessFlags.ReadWrite);
            }

            builder.UseAllGlobalTextures(true);
            builder.AllowGlobalStateModification(true);
            // This stops the graph from dropping the pass just because no later pass declares a
            // read of its output.
            builder.AllowPassCulling(false);
            // The lambda is static and captures nothing, so all per-frame state must travel
            // through PassData.
            builder.SetRenderFunc(static (PassData data, RasterGraphContext context) =>
            {
                ExecutePass(data, context.cmd);
            });
        }

        private static void ExecutePass(PassData data, RasterCommandBuffer command)
        {
            SkinnedMeshRenderer bookRenderer = data.bookRenderer;
            // The renderer is checked again when the pass executes, rather than relying on the
            // check made while recording.
            if (bookRenderer == null || !bookRenderer.gameObject.activeInHierarchy)
            {
                return;
            }

            Material[] materials = bookRenderer.sharedMaterials;
            if (materials == null)
            {
                return;
            }

            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                if (material == null)
                {
                    continue;
                }

                // The material index doubles as the submesh index, so the material in slot 2 draws
                // submesh 2, and a null slot skips only its own submesh.
                command.DrawRenderer(bookRenderer, material, i);
            }
        }

        private sealed class PassData
        {
            public SkinnedMeshRenderer bookRenderer;
        }
    }
}
