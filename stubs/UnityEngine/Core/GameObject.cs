// Stands in for Unity's GameObject.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // components[0] is always the Transform (a RectTransform when one was asked for).
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        // Meaningful on root objects only: the scene the object lives in.
        internal int sceneHandle;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        // A RectTransform among the types replaces the Transform, so UI objects made this way get one
        // from the start (AddComponent of a type that [RequireComponent]s RectTransform swaps it too).
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachTransform(rect ? new RectTransform() : new Transform());
            EngineState.RegisterRoot(this);
            foreach (Type type in components)
            {
                if (type == typeof(Transform) || type == typeof(RectTransform)) continue;
                AddComponent(type);
            }
        }

        // For the cloner: an object with the given transform and nothing else, not yet in any scene.
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            AttachTransform(transform);
        }

        private void AttachTransform(Transform t)
        {
            t.gameObject = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        /// <summary>
        /// Any string is stored and compared as given; Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }

        public bool CompareTag(string tag) => this.tag == tag;

        public Scene scene
        {
            get
            {
                Transform root = transform.root;
                return new Scene(root.gameObject.sceneHandle);
            }
        }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (!active || destroyed) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        // Raises OnEnable/OnDisable (and a first Awake) down the tree when activeInHierarchy changes.
        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy)
            {
                EngineState.RefreshTree(this);
            }
        }

        internal void SetActiveWithoutMessages(bool value) { active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// A type marked [DisallowMultipleComponent] is not checked, so a second copy is added;
        /// Unity logs an error and returns null instead.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            // A destroyed object gives null here without a message; Unity throws
            // MissingReferenceException when a destroyed GameObject is used.
            if (destroyed) return null;
            if (componentType == typeof(RectTransform))
            {
                return EngineState.EnsureRectTransform(this);
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                Debug.LogError("Can't add component '" + componentType.Name + "' because a Transform is already present.");
                return null;
            }
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("Can't add component of abstract or non-component type '" + componentType.Name + "'.");
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required == null || GetComponent(required) != null) continue;
                    AddComponent(required);
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            EngineState.RegisterComponent(component);
            if (activeInHierarchy)
            {
                EngineState.Refresh(component);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in components)
            {
                if (c is T found) result.Add(found);
            }
            return result.ToArray();
        }

        // Depth first; this object is always searched (as in Unity), inactive children only when asked.
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T own = GetComponent<T>();
            return own != null ? own : FindInChildren<T>(includeInactive);
        }

        private T FindInChildren<T>(bool includeInactive)
        {
            foreach (Transform child in transform.children.ToArray())
            {
                if (includeInactive || child.gameObject.activeInHierarchy)
                {
                    T own = child.gameObject.GetComponent<T>();
                    if (own != null) return own;
                }
                T found = child.gameObject.FindInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(includeInactive, result, true);
            return result.ToArray();
        }

        // This object is always searched (as in Unity), its inactive children only when asked.
        private void CollectInChildren<T>(bool includeInactive, List<T> result, bool isSearchRoot = false)
        {
            if (isSearchRoot || includeInactive || activeInHierarchy)
            {
                foreach (Component c in components)
                {
                    if (c is T found) result.Add(found);
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.CollectInChildren(includeInactive, result);
            }
        }

        // This object first, then each parent up to the root.
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Finds an active object by name, or by path ("a/b", "/root/child") from the scene roots.
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (Transform root in EngineState.Roots())
                {
                    if (root.name != rootName) continue;
                    Transform found = slash < 0 ? root : root.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            foreach (GameObject go in EngineState.AllGameObjects())
            {
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }
    }
}
