/*
 * Stand-in for the engine's player loop, clock and screen. The engine itself is not rebuilt: one
 * call, Engine.RunFrame, runs a frame in the engine's order (advance the clock, step the input
 * devices, Update in execution order, coroutines, LateUpdate, the camera renders with their
 * pipeline events, OnGUI, end-of-frame coroutines), and Engine.Reset tears the world down so that a
 * host or a test starts clean. Time moves by a fixed 1/60 s a frame and never runs backwards, even
 * across a reset. Also here: Screen, Cursor, SystemInfo and QualitySettings with fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// The engine prints a script's exception and carries on.
        /// </summary>
        internal static void LogException(Exception e) => Console.WriteLine("[Error: Unity] " + e);

        public static void RunFrame()
        {
            Time.Advance();
            InputSystem.InputState.Step();

            foreach (MonoBehaviour mb in Running("Update")) mb.Send("Update");
            StepCoroutines(endOfFrame: false);
            foreach (MonoBehaviour mb in Running("LateUpdate")) mb.Send("LateUpdate");

            RenderCameras();

            GUI.BeginFrame();
            foreach (MonoBehaviour mb in Running("OnGUI")) mb.Send("OnGUI");
            StepCoroutines(endOfFrame: true);
        }

        /// <summary>
        /// Destroys every object (OnDestroy runs on awake scripts) and clears the engine's shared
        /// state, leaving the clock running.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
                Object.Destroy(go);
            foreach (Object o in Object.Live.ToArray()) Object.Destroy(o);
            Object.Live.Clear();
            RenderTexture.active = null;
            RenderPipelineManager.Clear();
            InputSystem.InputState.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Awake, enabled scripts on active objects that define the message, in execution order
        /// (stable, so equal orders keep creation order).
        /// </summary>
        private static List<MonoBehaviour> Running(string message) =>
            Object.Live.OfType<MonoBehaviour>()
                .Where(mb => !mb.destroyed && mb.isActiveAndEnabled && mb.Has(message))
                .OrderBy(mb => mb.ExecutionOrder)
                .ToList();

        private static void StepCoroutines(bool endOfFrame)
        {
            var due = new List<Coroutine>();
            foreach (MonoBehaviour mb in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                mb.coroutines.RemoveAll(c => c.done);
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                foreach (Coroutine c in mb.coroutines)
                {
                    if (c.atEndOfFrame != endOfFrame) continue;
                    // A routine that yielded during this frame's scripts waits for the next frame.
                    if (!endOfFrame && (c.stepFrame == Time.frameCount || Time.time < c.wakeAt)) continue;
                    due.Add(c);
                }
            }
            foreach (Coroutine c in due)
            {
                if (c.done || c.owner.destroyed) continue;
                try
                {
                    c.Step();
                }
                catch (Exception e)
                {
                    c.done = true;
                    LogException(e);
                }
            }
        }

        private static void RenderCameras()
        {
            foreach (Renderer r in Object.Live.OfType<Renderer>()) r.seen = false;
            foreach (Camera cam in Object.Live.OfType<Camera>().Where(c => !c.destroyed && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                cam.RenderNow();
            foreach (Renderer r in Object.Live.OfType<Renderer>()) r.visible = r.seen;
        }
    }

    public static class Time
    {
        public const float Step = 1f / 60f;

        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => Step;

        internal static void Advance()
        {
            frameCount++;
            time = frameCount * Step;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        public static int maxTextureSize => 16384;
    }
}
