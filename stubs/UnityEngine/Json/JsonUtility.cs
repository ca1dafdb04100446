// Stands in for Unity's JsonUtility: Unity's serialization rules, the JSON work done by Newtonsoft.Json.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnitySerializationContractResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
            TypeNameHandling = TypeNameHandling.None,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            MaxDepth = 64,
        });

        // Reading: a JSON null leaves the value the class set, like a missing key, and a value of
        // the wrong kind for its field is skipped rather than failing the whole read.
        private static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = Serializer.ContractResolver,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            MaxDepth = 64,
            Error = (sender, args) =>
            {
                args.ErrorContext.Handled = true;
            },
        });

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        /// <summary>
        /// Null gives ""; anything that is not an object (a primitive, a string, an array) gives "{}".
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            if (!UnitySerializationContractResolver.IsTopLevelObjectType(obj.GetType()))
            {
                return "{}";
            }

            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb, System.Globalization.CultureInfo.InvariantCulture))
            using (JsonTextWriter writer = new JsonTextWriter(sw))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                Serializer.Serialize(writer, obj);
            }
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        /// <summary>
        /// Null or empty text gives null; text that is not a JSON object throws ArgumentException.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            if (!UnitySerializationContractResolver.IsTopLevelObjectType(type))
            {
                throw new ArgumentException("JSON must represent an object type.");
            }

            object result = UnitySerializationContractResolver.CreateInstance(type);
            Populate(json, result);
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            Populate(json, objectToOverwrite);
        }

        // Newtonsoft reads the whole text first, so a syntax error fails the call before anything
        // is written; the values are then filled in from the parsed tree.
        private static void Populate(string json, object target)
        {
            JToken root;
            try
            {
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    reader.FloatParseHandling = FloatParseHandling.Double;
                    root = JToken.ReadFrom(reader);
                    while (reader.Read())
                    {
                        if (reader.TokenType != JsonToken.Comment)
                        {
                            throw new JsonReaderException("The document root must not be followed by other values.");
                        }
                    }
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            if (root.Type != JTokenType.Object)
            {
                throw new ArgumentException("JSON must represent an object type.");
            }
            using (JsonReader values = root.CreateReader())
            {
                Reader.Populate(values, target);
            }
        }
    }
}
