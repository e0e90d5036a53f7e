// Engine stand-in: JsonUtility under the engine's rules (public and [SerializeField] fields only;
// arrays, lists and nested serializable objects never null after FromJson; serialization
// callbacks, children's before their parent's), on System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            using (var doc = ParseDocument(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                // Nothing here rejects a T derived from MonoBehaviour or ScriptableObject, unlike
                // Unity, whose FromJson throws an ArgumentException for such types.
                return (T)ReadObject(typeof(T), doc.RootElement, 0);
            }
        }

        static JsonDocument ParseDocument(string json)
        {
            try { return JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null) return string.Empty;
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
                    WriteObject(writer, obj, 0);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(type.GetGenericArguments()[0]);
            // Fields of UnityEngine.Object types are left out of the JSON here, unlike Unity,
            // which writes them as an instanceID reference.
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type) || type.IsGenericType) return false;
            return type.IsSerializable && !type.IsAbstract;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            return Player.SerializedFields(type).Where(f => IsSerializable(f.FieldType));
        }

        static object Create(Type type)
        {
            return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
        }

        static object ReadObject(Type type, JsonElement element, int depth)
        {
            var obj = Create(type);
            foreach (var field in Fields(type))
            {
                if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(field.Name, out var value))
                    field.SetValue(obj, ReadValue(field.FieldType, value, depth + 1));
                else if (field.GetValue(obj) == null && !field.FieldType.IsPrimitive && field.FieldType != typeof(string) && depth < MaxDepth)
                    field.SetValue(obj, Empty(field.FieldType, depth + 1));
            }
            if (obj is ISerializationCallbackReceiver receiver) receiver.OnAfterDeserialize();
            return obj;
        }

        static object Empty(Type type, int depth)
        {
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType) return Activator.CreateInstance(type);
            return ReadObject(type, default(JsonElement), depth);
        }

        static object ReadValue(Type type, JsonElement value, int depth)
        {
            if (type == typeof(string)) return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (type == typeof(bool)) return value.ValueKind == JsonValueKind.True;
            if (type.IsEnum) return Enum.ToObject(type, value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0);
            if (type.IsPrimitive) return value.ValueKind == JsonValueKind.Number ? Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture) : Activator.CreateInstance(type);
            if (type.IsArray || type.IsGenericType)
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(v => ReadValue(elementType, v, depth + 1)).ToList() : new List<object>();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            return depth < MaxDepth ? ReadObject(type, value, depth) : null;
        }

        static void WriteObject(Utf8JsonWriter writer, object obj, int depth)
        {
            if (obj is ISerializationCallbackReceiver receiver) receiver.OnBeforeSerialize();
            writer.WriteStartObject();
            foreach (var field in Fields(obj.GetType()))
            {
                if (depth >= MaxDepth && !field.FieldType.IsPrimitive && field.FieldType != typeof(string) && !field.FieldType.IsEnum) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.FieldType, field.GetValue(obj), depth + 1);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, Type type, object value, int depth)
        {
            if (type == typeof(string)) writer.WriteStringValue((string)value ?? string.Empty);
            else if (type == typeof(bool)) writer.WriteBooleanValue((bool)value);
            else if (type.IsEnum) writer.WriteNumberValue(Convert.ToInt64(value));
            else if (type == typeof(float) || type == typeof(double)) writer.WriteNumberValue(Convert.ToDouble(value));
            else if (type.IsPrimitive) writer.WriteNumberValue(Convert.ToInt64(value));
            else if (type.IsArray || type.IsGenericType)
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value != null) foreach (var item in (IEnumerable)value) WriteValue(writer, elementType, item, depth);
                writer.WriteEndArray();
            }
            else WriteObject(writer, value ?? Create(type), depth);
        }
    }
}
