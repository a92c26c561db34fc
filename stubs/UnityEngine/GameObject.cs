/*
 * Stand-in for the engine's GameObject, Component and Behaviour: a hierarchy of named objects with
 * a layer, an active state and components. AddComponent constructs the component and, when the
 * object is active, calls its Awake at once, as the engine does; an inactive object's behaviours
 * wake when it is first activated. Find takes a name or a slash path from a root object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private int layerIndex;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];

        public int layer
        {
            get => layerIndex;
            set => layerIndex = value;
        }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Behaviours that were added while inactive wake on their first activation.
            if (activeInHierarchy) WakeTree(this);
        }

        private static void WakeTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) (c as MonoBehaviour)?.WakeIfNeeded();
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.active) WakeTree(child.gameObject);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy) (c as MonoBehaviour)?.WakeIfNeeded();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// An active object by name, or by a path such as "Systems/Rendering/Model" starting at a
        /// root object.
        /// </summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.Split('/');
            foreach (Object o in Live)
            {
                if (!(o is GameObject go) || go.destroyed || !go.activeInHierarchy) continue;
                if (parts.Length == 1)
                {
                    if (go.name == name) return go;
                    continue;
                }
                if (go.transform.parent != null || go.name != parts[0]) continue;
                Transform t = go.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            // The transform goes last so behaviours can still reach the hierarchy in OnDestroy.
            for (int i = components.Count - 1; i >= 1; i--) components[i].DestroyNow();
            transform.SetParent(null);
            transform.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) => owner = go;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner != null ? owner.name : base.name;
            set { if (owner != null) owner.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            OnComponentDestroyed();
            // A dead object keeps its transform, so reading it stays safe.
            if (!(this is Transform)) owner?.components.Remove(this);
            base.DestroyNow();
        }

        /// <summary>
        /// Lets MonoBehaviour run OnDestroy before the component leaves its object.
        /// </summary>
        internal virtual void OnComponentDestroyed() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
