// Stand-in for the Unity engine: GameObject, its components and the transform hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        internal Scene _scene;

        // A new object lands in the active scene.
        public GameObject(string name)
        {
            this.name = name;
            _scene = SceneManager.Active;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)_components[0];

        // A child belongs to the scene of its root.
        public Scene scene => transform.root.gameObject._scene;

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only the flag changes here. Unlike Unity, switching an object on or off sends no
            // OnEnable, OnDisable or late Awake to its behaviours.
            _active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c._gameObject = this;
            _components.Add(c);
            // The engine wakes a behaviour at once when its object is active.
            if (c is MonoBehaviour && activeInHierarchy) Engine.Invoke(c, "Awake");
            return c;
        }

        public Component GetComponent(Type type)
        {
            return _components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(InChildren(typeof(T), includeInactive).Cast<T>());
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return InChildren(type, includeInactive).ToArray();
        }

        // Depth-first from this object, which is included.
        private IEnumerable<Component> InChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in _components.Where(type.IsInstanceOfType)) yield return c;
            foreach (var child in transform.children.ToList())
            {
                foreach (var c in child.gameObject.InChildren(type, includeInactive)) yield return c;
            }
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour) Engine.Invoke(c, "OnDestroy");
            _components.Remove(c);
            c.MarkDestroyed();
        }

        // Children go first, then this object's behaviours get OnDestroy.
        internal void DestroyHierarchy()
        {
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in _components.OfType<MonoBehaviour>().ToList()) Engine.Invoke(c, "OnDestroy");
            transform.SetParent(null);
            foreach (var c in _components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name
        {
            get { return _gameObject.name; }
            set { _gameObject.name = value; }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property here. Unlike Unity, changing enabled sends no OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Position only: the stand-in has no rotation or scale.
    public class Transform : Component
    {
        private Transform _parent;
        private Vector3 _local;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position
        {
            get { return _parent == null ? _local : _parent.position + _local; }
            set { _local = _parent == null ? value : value - _parent.position; }
        }

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        // Keeps the world position, as the engine does by default.
        public void SetParent(Transform parent)
        {
            var world = position;
            _parent?.children.Remove(this);
            _parent = parent;
            _parent?.children.Add(this);
            position = world;
        }
    }
}
