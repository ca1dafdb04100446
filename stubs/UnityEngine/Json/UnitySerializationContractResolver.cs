// Stands in for Unity's serializer rules, as JsonUtility applies them, for Newtonsoft.Json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Fields only: public ones and [SerializeField] private ones, never static, const, readonly or
    /// [NonSerialized]. A field is kept when its type is a primitive, string, enum, a [Serializable]
    /// class or struct of the scripts or the engine, or a one-level array or List of those.
    /// Properties, dictionaries, delegates and engine object references are left out. When written,
    /// a null string becomes "", a null array or list an empty one and a null class an object with
    /// its defaults, as Unity writes them.
    /// </summary>
    internal sealed class UnitySerializationContractResolver : DefaultContractResolver
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly ConcurrentDictionary<Type, bool> CyclicTypes = new ConcurrentDictionary<Type, bool>();

        /// <summary>
        /// A class or struct whose fields JsonUtility writes when it is the object handed to it.
        /// </summary>
        public static bool IsTopLevelObjectType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type.IsArray || type.IsPointer)
            {
                return false;
            }
            if (type.IsAbstract || type.IsInterface || typeof(Delegate).IsAssignableFrom(type))
            {
                return false;
            }
            if (IsList(type) || IsSystemType(type))
            {
                return false;
            }
            return type.IsClass || type.IsValueType;
        }

        public static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null)
            {
                return ctor.Invoke(null);
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            if (IsTopLevelObjectType(objectType))
            {
                return CreateObjectContract(objectType);
            }
            return base.CreateContract(objectType);
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            contract.MemberSerialization = MemberSerialization.Fields;
            contract.ItemRequired = Required.Default;
            contract.ExtensionDataGetter = null;
            contract.ExtensionDataSetter = null;
            contract.OverrideCreator = null;
            contract.CreatorParameters.Clear();
            if (!objectType.IsAbstract)
            {
                contract.DefaultCreator = () => CreateInstance(objectType);
                contract.DefaultCreatorNonPublic = false;
            }
            return contract;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            List<JsonProperty> properties = new List<JsonProperty>();
            HashSet<string> names = new HashSet<string>();

            // Base class fields come first, as Unity writes them.
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && !IsEngineObjectBase(t); t = t.BaseType)
            {
                chain.Insert(0, t);
            }

            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(InstanceFields))
                {
                    if (!IsSerializedField(field) || !names.Add(field.Name))
                    {
                        continue;
                    }
                    JsonProperty property = CreateProperty(field, memberSerialization);
                    property.PropertyName = field.Name;
                    property.UnderlyingName = field.Name;
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                    property.Required = Required.Default;
                    property.ShouldSerialize = null;
                    property.ShouldDeserialize = null;
                    property.ValueProvider = new UnityFieldValueProvider(field);
                    properties.Add(property);
                }
            }
            return properties;
        }

        private static bool IsSerializedField(FieldInfo field)
        {
            if (field.IsStatic || field.IsLiteral || field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))
            {
                return false;
            }
            return IsSerializableFieldType(field.FieldType);
        }

        internal static bool IsSerializableFieldType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializableElementType(type.GetElementType());
            }
            if (IsList(type))
            {
                return IsSerializableElementType(type.GetGenericArguments()[0]);
            }
            return IsSerializableElementType(type);
        }

        private static bool IsSerializableElementType(Type type)
        {
            if (type.IsPrimitive)
            {
                return type != typeof(IntPtr) && type != typeof(UIntPtr);
            }
            if (type == typeof(string) || type.IsEnum)
            {
                return true;
            }
            if (type.IsArray || IsList(type) || type.IsAbstract || type.IsInterface || type.IsPointer || type.ContainsGenericParameters)
            {
                return false;
            }
            // Fields that hold engine objects are dropped here. Unity's JsonUtility instead writes
            // such a field as an object that carries the referenced instance's ID.
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type) || IsSystemType(type))
            {
                return false;
            }
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static bool IsSystemType(Type type)
        {
            return type.Assembly == typeof(object).Assembly || (type.Namespace != null && (type.Namespace == "System" || type.Namespace.StartsWith("System.")));
        }

        private static bool IsEngineObjectBase(Type type)
        {
            return typeof(Object).IsAssignableFrom(type) && type.Assembly == typeof(Object).Assembly;
        }

        /// <summary>
        /// True when a class can reach itself through its serialized class fields; a null field of
        /// such a type is written as null, since a default object would never end.
        /// </summary>
        internal static bool IsCyclic(Type type)
        {
            return CyclicTypes.GetOrAdd(type, t => Reaches(t, t, new HashSet<Type>()));
        }

        private static bool Reaches(Type from, Type target, HashSet<Type> seen)
        {
            for (Type t = from; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(InstanceFields))
                {
                    if (!IsSerializedField(field))
                    {
                        continue;
                    }
                    Type fieldType = field.FieldType;
                    if (fieldType.IsArray || IsList(fieldType) || fieldType.IsValueType || fieldType == typeof(string))
                    {
                        continue;
                    }
                    if (fieldType == target)
                    {
                        return true;
                    }
                    if (seen.Add(fieldType) && Reaches(fieldType, target, seen))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Reads and writes a field by reflection (so boxed structs are filled in place) and writes
    /// Unity's stand-ins for null values.
    /// </summary>
    internal sealed class UnityFieldValueProvider : IValueProvider
    {
        private readonly FieldInfo field;

        public UnityFieldValueProvider(FieldInfo field)
        {
            this.field = field;
        }

        public void SetValue(object target, object value)
        {
            field.SetValue(target, value);
        }

        public object GetValue(object target)
        {
            object value = field.GetValue(target);
            if (value != null)
            {
                return value;
            }

            Type type = field.FieldType;
            if (type == typeof(string))
            {
                return "";
            }
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type);
            }
            // In this stub, a null field whose class can reach itself is written as null. Unity
            // instead fills it with default objects down to its fixed serialization depth limit
            // and warns when that limit is hit.
            if (type.IsClass && !UnitySerializationContractResolver.IsCyclic(type))
            {
                return UnitySerializationContractResolver.CreateInstance(type);
            }
            return null;
        }
    }
}
