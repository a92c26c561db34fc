/*
 * Stand-in for the engine's Camera and the render pipeline's camera events. A camera keeps its
 * viewport rect, field of view, aspect, clip planes, culling mask and target, and builds its
 * projection matrix as the engine does. The renderer is not rebuilt: rendering a camera raises
 * the pipeline's begin and end events around it and marks which renderers it would have drawn
 * (enabled, active, not forced off, on a layer in its culling mask), which is what
 * Renderer.isVisible reports; no pixels are drawn.
 */
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float? aspectOverride;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Mathf.RoundToInt(rect.width * Screen.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : Mathf.RoundToInt(rect.height * Screen.height);

        public float aspect
        {
            get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectOverride = value;
        }

        public void ResetAspect() => aspectOverride = null;

        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        public void Render() => RenderNow();

        internal void RenderNow()
        {
            RenderPipelineManager.RaiseBegin(this);
            foreach (Object o in Object.Live.ToArray())
            {
                if (!(o is Renderer r) || r.destroyed || !r.enabled || r.forceRenderingOff) continue;
                if (!r.gameObject.activeInHierarchy || (cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                r.seen = true;
            }
            RenderPipelineManager.RaiseEnd(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    [Flags]
    public enum CopyTextureSupport
    {
        None = 0,
        Basic = 1,
        Copy3D = 2,
        DifferentTypes = 4,
        TextureToRT = 8,
        RTToTexture = 16
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(Camera cam) => Raise(beginCameraRendering, cam);
        internal static void RaiseEnd(Camera cam) => Raise(endCameraRendering, cam);

        private static void Raise(Action<ScriptableRenderContext, Camera> handlers, Camera cam)
        {
            if (handlers == null) return;
            foreach (Action<ScriptableRenderContext, Camera> h in handlers.GetInvocationList())
            {
                try
                {
                    h(default, cam);
                }
                catch (Exception e)
                {
                    Engine.LogException(e);
                }
            }
        }

        internal static void Clear()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }
    }
}
