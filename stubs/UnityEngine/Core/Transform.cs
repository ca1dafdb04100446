// Stands in for Unity's Transform.
// The hierarchy (children in sibling order) and position, rotation and scale, local and world.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        // ---- Hierarchy ----

        public Transform parent => parentRef;

        public void SetParent(Transform p) { SetParent(p, true); }

        // worldPositionStays keeps the world position, rotation and scale; otherwise the local values stay.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRef || destroyed) return;
            for (Transform t = p; t != null; t = t.parentRef)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot make a Transform a child of itself or of one of its children.");
                    return;
                }
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            int sceneHandle = root.gameObject.sceneHandle;

            if (parentRef != null) parentRef.children.Remove(this);
            else EngineState.RootList.Remove(this);
            parentRef = p;
            if (p != null)
            {
                p.children.Add(this);
            }
            else
            {
                EngineState.RootList.Add(this);
                gameObject.sceneHandle = sceneHandle;
            }

            if (worldPositionStays)
            {
                rotation = worldRotation;
                Vector3 parentScale = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
                position = worldPosition;
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                EngineState.RefreshTree(gameObject);
            }
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        // For the cloner: the local values of another transform.
        internal virtual void CopyLocalFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
        }

        // For the cloner: attach without keeping the world position and without messages.
        internal void AttachUnder(Transform p)
        {
            parentRef = p;
            p.children.Add(this);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRef != null) t = t.parentRef;
                return t;
            }
        }

        public int childCount => children.Count;

        /// <summary>
        /// A bad index throws the list's ArgumentOutOfRangeException here, where Unity throws a
        /// UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        private List<Transform> Siblings => parentRef != null ? parentRef.children : EngineState.RootList;

        public int GetSiblingIndex()
        {
            if (parentRef != null) return parentRef.children.IndexOf(this);
            // Roots count within their own scene.
            int index = 0;
            int scene = gameObject.sceneHandle;
            foreach (Transform t in EngineState.RootList)
            {
                if (t == this) return index;
                if (t.gameObject.sceneHandle == scene) index++;
            }
            return -1;
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            siblings.Remove(this);
            if (index < 0) index = 0;
            if (index > siblings.Count) index = siblings.Count;
            siblings.Insert(index, this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(Siblings.Count); }

        // Finds a child by name, or a descendant by path ("a/b"); inactive children included.
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        // Walks the children by index, as Unity's enumerator does.
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++)
            {
                yield return children[i];
            }
        }

        // ---- Local values ----

        public virtual Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- World values ----

        public Vector3 position
        {
            get => parentRef != null ? parentRef.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentRef != null ? parentRef.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentRef != null ? parentRef.rotation * localRotation : localRotation;
            set => localRotation = parentRef != null ? Quaternion.Inverse(parentRef.rotation) * value : value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// This is the product of the scales up the chain, component by component, with rotation
        /// ignored; Unity derives lossyScale from the world matrix, so the two differ when a
        /// rotated parent has non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parentRef != null ? Vector3.Scale(parentRef.lossyScale, localScale) : localScale;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentRef != null ? parentRef.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentRef != null ? parentRef.InverseTransformPoint(p) : p;
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
        }

        // Rotates about the object's own axes.
        public void Rotate(Vector3 eulers)
        {
            localRotation = localRotation * Quaternion.Euler(eulers);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) { Rotate(new Vector3(xAngle, yAngle, zAngle)); }
    }
}
