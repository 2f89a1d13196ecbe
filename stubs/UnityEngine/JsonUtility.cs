// Stand-in for UnityEngine's UnityEngine.JsonUtility: fields only (public or [SerializeField]), via Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new ObjectReferenceConverter() },
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);

        /// <summary>
        /// For a UnityEngine.Object type T this resolves an instanceID to a live object; Unity
        /// throws for MonoBehaviour and ScriptableObject types and wants FromJsonOverwrite.
        /// </summary>
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, settings);

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, settings);
        }

        private sealed class FieldResolver : DefaultContractResolver
        {
            /// <summary>
            /// Fields of custom classes are serialized here whether or not the class carries
            /// [Serializable]; Unity skips fields whose custom class lacks it.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new List<JsonProperty>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) continue;
                        if (properties.Any(p => p.PropertyName == field.Name)) continue;
                        JsonProperty property = CreateProperty(field, memberSerialization);
                        property.Readable = true;
                        property.Writable = true;
                        properties.Add(property);
                    }
                }
                return properties;
            }
        }

        private sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (writer.Path == "")
                {
                    var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(value.GetType());
                    writer.WriteStartObject();
                    foreach (JsonProperty property in contract.Properties)
                    {
                        writer.WritePropertyName(property.PropertyName);
                        serializer.Serialize(writer, property.ValueProvider.GetValue(value));
                    }
                    writer.WriteEndObject();
                    return;
                }
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object obj && obj != null ? obj.GetInstanceID() : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                int id = JObject.Load(reader).Value<int?>("instanceID") ?? 0;
                return Object.LiveObjects().FirstOrDefault(obj => obj.GetInstanceID() == id && objectType.IsInstanceOfType(obj));
            }
        }
    }
}
