// Stand-in for the Unity engine: Object, its lifetime and the engine's table of live objects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        // Every live object in creation order, as the engine's object table.
        internal static readonly List<Object> Live = new List<Object>();

        private string _name = "";
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && _destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        // Moves the object's root into the scene that single-mode loads leave alone.
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        // Only objects and components of active objects in a loaded scene, as the engine does.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o =>
            {
                var go = o as GameObject ?? (o as Component)?.gameObject;
                return go != null && go.activeInHierarchy && go.scene.IsValid();
            }).ToArray();
        }
    }

    public static class Resources
    {
        // Every live object of the type, active or not, in a scene or not.
        public static Object[] FindObjectsOfTypeAll(System.Type type)
        {
            return Object.Live.Where(type.IsInstanceOfType).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }
}
