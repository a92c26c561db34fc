/*
 * Stand-in for the engine's MonoBehaviour and coroutines. The engine's messages (Awake, Update,
 * LateUpdate, OnGUI, OnDestroy) are found by name on the script's class, at any access level, and
 * called by Engine's frame loop. A coroutine runs to its first yield inside StartCoroutine and is
 * resumed by the loop: after a null yield on the next frame, after WaitForSeconds once that much
 * game time has passed, after WaitForEndOfFrame at the end of the current frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        /// <summary>
        /// Game time before which a WaitForSeconds keeps the routine asleep.
        /// </summary>
        internal float wakeAt;
        internal bool atEndOfFrame;
        internal bool done;
        /// <summary>
        /// Frame of the last step, so a routine that yields null waits for the next frame.
        /// </summary>
        internal int stepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// Runs the routine to its next yield and records what it waits for.
        /// </summary>
        internal void Step()
        {
            atEndOfFrame = false;
            stepFrame = Time.frameCount;
            if (done || !routine.MoveNext())
            {
                done = true;
                return;
            }
            switch (routine.Current)
            {
                case WaitForSeconds w: wakeAt = Time.time + w.seconds; break;
                case WaitForEndOfFrame _: atEndOfFrame = true; break;
                default: wakeAt = 0f; break;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly string[] Messages = { "Awake", "Update", "LateUpdate", "OnGUI", "OnDestroy" };

        private bool awoken;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal int ExecutionOrder => GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        /// <summary>
        /// True when the script's class defines the message, so the loop skips scripts without it.
        /// </summary>
        internal bool Has(string message) => Lookup(GetType()).ContainsKey(message);

        internal void Send(string message)
        {
            if (!Lookup(GetType()).TryGetValue(message, out MethodInfo m)) return;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs a script's exception and carries on with the frame.
                Engine.LogException(e.InnerException ?? e);
            }
        }

        private static Dictionary<string, MethodInfo> Lookup(Type type)
        {
            lock (messageCache)
            {
                if (messageCache.TryGetValue(type, out var found)) return found;
                found = new Dictionary<string, MethodInfo>();
                foreach (string msg in Messages)
                {
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (m != null) { found[msg] = m; break; }
                    }
                }
                messageCache[type] = found;
                return found;
            }
        }

        internal void WakeIfNeeded()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            c.Step();
            if (!c.done) coroutines.Add(c);
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
        }

        internal override void OnComponentDestroyed()
        {
            StopAllCoroutines();
            // The engine only sends OnDestroy to scripts that were awake.
            if (awoken) Send("OnDestroy");
        }
    }
}
