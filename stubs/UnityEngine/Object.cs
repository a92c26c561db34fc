/*
 * Stand-in for the engine's base object (UnityEngine.Object) and the world that holds every live
 * object. As in the engine, a destroyed object compares equal to null, and destroying a
 * GameObject destroys its children and components, calling OnDestroy on each behaviour.
 * Destruction happens at once rather than at the end of the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        /// <summary>
        /// Every object alive in the world, in creation order; Engine.Reset empties it.
        /// </summary>
        internal static readonly List<Object> Live = new List<Object>();

        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => GetInstanceID();

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is a single scene here, so nothing is ever unloaded.
        }

        /// <summary>
        /// Marks this object dead; GameObject and Component extend it to take their parts along.
        /// </summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        /// <summary>
        /// Scene objects only: components of GameObjects, skipping inactive ones unless asked.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live.ToArray())
            {
                if (o.destroyed || !(o is T t)) continue;
                if (o is GameObject go && !includeInactive && !go.activeInHierarchy) continue;
                if (o is Component c)
                {
                    if (c.gameObject == null) continue;
                    if (!includeInactive && (!c.gameObject.activeInHierarchy || (c is Behaviour b && !b.enabled))) continue;
                }
                else if (!(o is GameObject)) continue;
                found.Add(t);
            }
            return found.ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, assets and inactive scene objects included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }
}
