// Stands in for the engine's internal bookkeeping (no public Unity name).
// The live objects, the messages sent to MonoBehaviours by reflection, destruction and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class EngineState
    {
        private const BindingFlags MethodFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Live objects in creation order (destroyed ones are skipped and purged each frame).
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        // Root transforms in sibling order, all scenes together.
        private static readonly List<Transform> roots = new List<Transform>();
        private static readonly List<PendingDestroy> pendingDestroys = new List<PendingDestroy>();
        private static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        private sealed class PendingDestroy
        {
            public Object target;
            public float dueTime;
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour owner;
            public string methodName;
            public float dueTime;
            public float repeatRate;
        }

        // ---- Registries ----

        internal static void RegisterRoot(GameObject go)
        {
            gameObjects.Add(go);
            roots.Add(go.transform);
            go.sceneHandle = SceneManager.HandleForNewObject();
        }

        // For the cloner: an object created as the child of a clone.
        internal static void RegisterChild(GameObject go)
        {
            gameObjects.Add(go);
        }

        internal static void RegisterComponent(Component component)
        {
            if (component is MonoBehaviour mb) behaviours.Add(mb);
        }

        internal static List<Transform> RootList => roots;

        internal static Transform[] Roots() => roots.ToArray();

        internal static List<GameObject> AllGameObjects()
        {
            List<GameObject> result = new List<GameObject>();
            foreach (GameObject go in gameObjects)
            {
                if (!go.destroyed) result.Add(go);
            }
            return result;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                // A type that matches the GameObject itself, such as Object, yields only the
                // GameObject here and skips its components, while Unity's
                // FindObjectsOfType(typeof(Object)) also returns the components.
                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        // ---- Messages ----

        // A parameterless message declared on the type or a base below MonoBehaviour, any visibility.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                // Only a method with no parameters is found, so a message that Unity also accepts
                // with one parameter, such as OnCollisionEnter(Collision), gives null from this
                // lookup.
                found = t.GetMethod(name, MethodFlags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            messages[(type, name)] = found;
            return found;
        }

        // A method by name and parameter count, for Invoke.
        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(MethodFlags))
                {
                    if (m.Name == name && m.GetParameters().Length == parameterCount) return m;
                }
            }
            return null;
        }

        // Calls the message if the behaviour has it; an exception is logged, as the engine does.
        internal static object Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = FindMessage(mb.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable up to date with its enabled flag and its object's
        // activeInHierarchy.
        internal static void Refresh(Component component)
        {
            if (!(component is MonoBehaviour mb) || mb.destroyed) return;
            GameObject go = mb.gameObject;
            if (!mb.awoken && go.activeInHierarchy)
            {
                mb.awoken = true;
                Send(mb, "Awake");
                if (mb.destroyed) return;
            }
            bool shouldBeEnabled = mb.awoken && mb.enabled && go.activeInHierarchy;
            if (shouldBeEnabled && !mb.enableSent)
            {
                mb.enableSent = true;
                Send(mb, "OnEnable");
            }
            else if (!shouldBeEnabled && mb.enableSent)
            {
                mb.enableSent = false;
                Send(mb, "OnDisable");
            }
            if (!go.activeInHierarchy)
            {
                CoroutineScheduler.StopAll(mb);
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go.destroyed) return;
            foreach (Component c in go.components.ToArray())
            {
                Refresh(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                RefreshTree(child.gameObject);
            }
        }

        // ---- Frame phases ----

        // Start for every awake, enabled behaviour that has not started; repeated for behaviours
        // created by those Starts.
        internal static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in behaviours.ToArray())
                {
                    if (mb.started || mb.destroyed || !mb.awoken || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    any = true;
                    object result = Send(mb, "Start");
                    if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy)
                    {
                        CoroutineScheduler.Start(mb, routine);
                    }
                }
                if (!any) break;
            }
        }

        internal static bool RunMessage(string message)
        {
            bool any = false;
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.started || mb.destroyed || !mb.isActiveAndEnabled) continue;
                if (FindMessage(mb.GetType(), message) == null) continue;
                any = true;
                Send(mb, message);
            }
            return any;
        }

        internal static void SendToAll(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb.destroyed && mb.isActiveAndEnabled) Send(mb, message);
            }
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            invokes.Add(new PendingInvoke { owner = owner, methodName = methodName, dueTime = Time.time + time, repeatRate = repeatRate });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string methodName)
        {
            invokes.RemoveAll(i => i.owner == (object)owner && (methodName == null || i.methodName == methodName));
        }

        internal static void RunInvokes()
        {
            foreach (PendingInvoke invoke in invokes.ToArray())
            {
                if (!invokes.Contains(invoke)) continue;
                if (invoke.owner.destroyed)
                {
                    invokes.Remove(invoke);
                    continue;
                }
                if (Time.time < invoke.dueTime) continue;
                if (invoke.repeatRate > 0f) invoke.dueTime += invoke.repeatRate;
                else invokes.Remove(invoke);
                MethodInfo method = FindMethod(invoke.owner.GetType(), invoke.methodName, 0);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + invoke.owner.GetType().Name + "." + invoke.methodName + " couldn't be called.");
                    continue;
                }
                try
                {
                    method.Invoke(invoke.owner, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // ---- Destruction ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroys.Add(new PendingDestroy { target = target, dueTime = delay > 0f ? Time.time + delay : float.NegativeInfinity });
        }

        internal static void RunPendingDestroys()
        {
            foreach (PendingDestroy pending in pendingDestroys.ToArray())
            {
                if (Time.time < pending.dueTime) continue;
                pendingDestroys.Remove(pending);
                DestroyNow(pending.target);
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (target is Component component)
            {
                DestroyComponent(component);
            }
            else
            {
                target.destroyed = true;
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.children)
            {
                CollectTree(child.gameObject, into);
            }
        }

        // OnDisable down the tree, then OnDestroy (for behaviours that were awake), then the objects go.
        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> tree = new List<GameObject>();
            CollectTree(go, tree);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.enableSent)
                    {
                        mb.enableSent = false;
                        Send(mb, "OnDisable");
                    }
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        CoroutineScheduler.StopAll(mb);
                        CancelInvoke(mb, null);
                        if (mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
                    }
                }
            }
            if (go.destroyed) return;
            Transform t = go.transform;
            if (t.parentRef != null) t.parentRef.children.Remove(t);
            else roots.Remove(t);
            t.parentRef = null;
            foreach (GameObject g in tree)
            {
                g.destroyed = true;
                foreach (Component c in g.components)
                {
                    c.destroyed = true;
                }
            }
        }

        /// <summary>
        /// Unity refuses to destroy a Transform and logs an error. This stub has no such check, so
        /// a Transform is taken out of its object's components and marked destroyed like any other
        /// component.
        /// </summary>
        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                if (mb.enableSent)
                {
                    mb.enableSent = false;
                    Send(mb, "OnDisable");
                }
                CoroutineScheduler.StopAll(mb);
                CancelInvoke(mb, null);
                if (mb.awoken && !mb.destroyed) Send(mb, "OnDestroy");
            }
            component.gameObject?.components.Remove(component);
            component.destroyed = true;
        }

        // Drops destroyed objects from the lists; called once a frame.
        internal static void Purge()
        {
            gameObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            CoroutineScheduler.StopDead();
        }

        // Destroys every object, with their OnDisable/OnDestroy.
        internal static void DestroyAll()
        {
            foreach (Transform root in roots.ToArray())
            {
                if (!root.destroyed) DestroyNow(root.gameObject);
            }
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed) DestroyNow(go);
            }
        }

        internal static void Clear()
        {
            gameObjects.Clear();
            behaviours.Clear();
            roots.Clear();
            pendingDestroys.Clear();
            invokes.Clear();
            CoroutineScheduler.Clear();
        }

        // ---- RectTransform swap ----

        // Replaces a GameObject's Transform with a RectTransform in the same place of the hierarchy.
        internal static RectTransform EnsureRectTransform(GameObject go)
        {
            Transform old = go.transform;
            if (old is RectTransform existing) return existing;
            Vector3 localPosition = old.localPosition;
            Quaternion localRotation = old.localRotation;
            Vector3 localScale = old.localScale;
            RectTransform rect = new RectTransform();
            rect.gameObject = go;
            Transform parent = old.parentRef;
            if (parent != null) parent.children[parent.children.IndexOf(old)] = rect;
            else roots[roots.IndexOf(old)] = rect;
            rect.parentRef = parent;
            rect.children.AddRange(old.children);
            foreach (Transform child in old.children)
            {
                child.parentRef = rect;
            }
            old.children.Clear();
            old.parentRef = null;
            go.components[0] = rect;
            rect.localRotation = localRotation;
            rect.localScale = localScale;
            rect.localPosition = localPosition;
            old.destroyed = true;
            return rect;
        }
    }
}
