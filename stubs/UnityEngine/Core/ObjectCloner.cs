// Stands in for the copy made by Unity's Object.Instantiate (engine internals, no public Unity name).
// The object tree with its components, each component's serialized fields copied as Unity's
// serializer would (public and [SerializeField] fields of script types; every field of the engine's own
// types), references into the copied tree pointing at the copies, references outside kept.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const int MaxDepth = 10;
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        // Their state is copied by hand (hierarchy, transform values, enabled) or is runtime-only.
        private static readonly HashSet<Type> CoreTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(Transform), typeof(RectTransform), typeof(GameObject), typeof(ScriptableObject),
        };

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                Object asset = (Object)CreateInstance(original.GetType());
                map[original] = asset;
                CopyFields(original, asset, map, 0);
                asset.name = original.name + "(Clone)";
                return asset;
            }

            GameObject cloneRoot = CloneTree(sourceRoot, null, map);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map, 0);
            }

            Transform source = sourceRoot.transform;
            Transform t = cloneRoot.transform;
            if (parent != null)
            {
                t.AttachUnder(parent);
            }
            else
            {
                EngineState.RootList.Add(t);
                cloneRoot.sceneHandle = SceneManager.HandleForNewObject();
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldPositionStays)
            {
                t.rotation = source.rotation;
                t.position = source.position;
            }

            // Awake and OnEnable of the copies, as for objects that appear in the scene.
            if (cloneRoot.activeInHierarchy) EngineState.RefreshTree(cloneRoot);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform cloneParent, Dictionary<Object, Object> map)
        {
            Transform sourceTransform = source.transform;
            Transform t = sourceTransform is RectTransform ? new RectTransform() : new Transform();
            GameObject go = new GameObject(source.name, t);
            go.tag = source.tag;
            go.layer = source.layer;
            go.SetActiveWithoutMessages(source.activeSelf);
            t.CopyLocalFrom(sourceTransform);
            map[source] = go;
            map[sourceTransform] = t;
            if (cloneParent != null) t.AttachUnder(cloneParent);
            EngineState.RegisterChild(go);

            for (int i = 1; i < source.components.Count; i++)
            {
                Component component = source.components[i];
                if (component.destroyed) continue;
                Component copy = (Component)CreateInstance(component.GetType());
                copy.gameObject = go;
                if (component is Behaviour behaviour) ((Behaviour)copy).SetEnabledWithoutMessages(behaviour.enabled);
                go.components.Add(copy);
                EngineState.RegisterComponent(copy);
                map[component] = copy;
            }
            foreach (Transform child in sourceTransform.children)
            {
                if (!child.destroyed) CloneTree(child.gameObject, t, map);
            }
            return go;
        }

        private static object CreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        private static bool IsEngineType(Type type) => type.Assembly == EngineAssembly;

        private static bool IsSystemType(Type type)
        {
            string assembly = type.Assembly.GetName().Name;
            return type.Assembly == typeof(object).Assembly || assembly.StartsWith("System", StringComparison.Ordinal);
        }

        private static bool IsDelegateLike(Type type)
        {
            if (typeof(Delegate).IsAssignableFrom(type)) return true;
            Type element = ElementType(type);
            return element != null && typeof(Delegate).IsAssignableFrom(element);
        }

        // Runtime handles that no serializer copies: they keep the fresh instance's own value.
        private static bool IsRuntimeOnly(Type type) =>
            typeof(YieldInstruction).IsAssignableFrom(type) || typeof(IEnumerator).IsAssignableFrom(type) || IsDelegateLike(type);

        private static Type ElementType(Type type)
        {
            if (type.IsArray && type.GetArrayRank() == 1) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        // What Unity's serializer writes: primitives, enums, strings, engine objects and values,
        // [Serializable] script types, and one-level arrays / List<T> of those.
        private static bool IsSerializableType(Type type, bool allowContainer)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface || type.IsAbstract || type.IsPointer) return false;
            Type element = ElementType(type);
            if (element != null) return allowContainer && IsSerializableType(element, false);
            if (IsEngineType(type)) return !IsRuntimeOnly(type);
            if (IsSystemType(type)) return false;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static bool IsSerializedField(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) return false;
            return IsSerializableType(field.FieldType, true);
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (CoreTypes.Contains(t)) continue;
                bool engine = IsEngineType(t);
                foreach (FieldInfo field in t.GetFields(FieldFlags))
                {
                    if (field.IsLiteral) continue;
                    if (engine ? IsRuntimeOnly(field.FieldType) : !IsSerializedField(field)) continue;
                    object value = CopyValue(field.GetValue(source), field.FieldType, engine, field.GetValue(target), map, depth);
                    field.SetValue(target, value);
                }
            }
        }

        // Script fields follow Unity's serializer (null strings, arrays, lists and [Serializable] objects
        // come back empty); engine fields keep null as null.
        private static object CopyValue(object value, Type type, bool engine, object existing, Dictionary<Object, Object> map, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type) || value is Object)
            {
                if (value is Object obj && map.TryGetValue(obj, out Object mapped)) return mapped;
                return value;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(decimal)) return value;
            if (type == typeof(string)) return value ?? (engine ? null : "");
            if (depth >= MaxDepth) return existing;

            Type element = ElementType(type);
            if (element != null)
            {
                if (value == null) return engine ? null : (type.IsArray ? (object)Array.CreateInstance(element, 0) : Activator.CreateInstance(type));
                IList sourceList = (IList)value;
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, sourceList.Count);
                    for (int i = 0; i < sourceList.Count; i++) array.SetValue(CopyValue(sourceList[i], element, engine, null, map, depth + 1), i);
                    return array;
                }
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in sourceList) list.Add(CopyValue(item, element, engine, null, map, depth + 1));
                return list;
            }

            if (value == null)
            {
                if (engine || type.IsValueType || !IsSerializableType(type, false)) return engine ? null : existing;
                return CreateInstance(type);
            }
            // The copy takes the value's runtime type, so a subclass instance in a field declared
            // as its [Serializable] base class stays a subclass in the clone; Unity's serializer,
            // without [SerializeReference], writes such a field as its declared type, and the
            // clone gets an instance of that type.
            Type actual = value.GetType();
            if (IsSystemType(actual) || IsRuntimeOnly(actual) || actual.IsInterface) return actual.IsValueType ? value : existing;
            if (!IsEngineType(actual) && !IsSerializableType(actual, false)) return existing;
            // A struct or class of the engine or a [Serializable] script class: copied field by field.
            object copy = CreateInstance(actual);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }
}
