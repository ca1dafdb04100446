// Stands in for Unity's Component and Behaviour.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Component also has SendMessage, BroadcastMessage and GetComponents overloads that
    /// take a Type or a List; this stub forwards only the lookups below to its GameObject.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        // A component carries the name of its GameObject, as in Unity.
        internal override string GetNameCore() => gameObject != null ? gameObject.name : base.GetNameCore();

        internal override void SetNameCore(string value)
        {
            if (gameObject != null) gameObject.name = value;
            else base.SetNameCore(value);
        }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        // Raises OnEnable/OnDisable on a MonoBehaviour whose object is active.
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && !destroyed)
                {
                    EngineState.Refresh(this);
                }
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal void SetEnabledWithoutMessages(bool value) { isEnabled = value; }
    }
}
