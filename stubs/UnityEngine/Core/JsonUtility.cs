// Stand-in for the game engine: JsonUtility with the engine's serialization rules; parsing and writing go through System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// The engine's rules: public and [SerializeField] fields (not static, readonly or [NonSerialized]) of the root type and of
    /// [Serializable] types; one-dimensional arrays and List&lt;T&gt; of those; enums as integers; no properties, dictionaries or
    /// polymorphism. Missing keys keep the field's value; after reading, null strings are "", and null arrays, lists and
    /// serializable class fields are new empty instances. Object references are written as {"instanceID":n} and not read.
    /// </summary>
    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Unity's FromJson also rejects an abstract type with this same ArgumentException;
            // here an abstract type passes the check, and Activator.CreateInstance on the next
            // line throws instead.
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Activator.CreateInstance(type, true);
            return Overwrite(json, target);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            // After the null check, Unity's FromJsonOverwrite throws an ArgumentException for an
            // engine object that is neither a MonoBehaviour nor a ScriptableObject; this stub has
            // no such check. Because SerializedFields stops at engine classes, such an object is
            // left as it was unless a subclass outside the engine declares fields.
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Overwrite(json, objectToOverwrite);
        }

        static object Overwrite(string json, object target)
        {
            JsonDocument document;
            try { document = JsonDocument.Parse(json, ReadOptions); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return Populate(document.RootElement, target, 0);
            }
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            // Unity's ToJson throws an ArgumentException for an engine object that is neither a
            // MonoBehaviour nor a ScriptableObject; this stub writes it anyway. Because
            // SerializedFields skips engine classes, a plain engine object comes out as {}.
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true };
            using (var writer = new Utf8JsonWriter(stream, options)) WriteObject(writer, obj, 0);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        // ---------------- Rules ----------------

        /// <summary>The serialized fields of a type, base class fields first.</summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && !(t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t)); t = t.BaseType)
                chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
                foreach (var field in t.GetFields(Fields))
                    if (IsSerializedField(field)) list.Add(field);
            return fieldCache[type] = list.ToArray();
        }

        internal static bool IsSerializedField(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) return false;
            if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(field.FieldType);
        }

        internal static bool IsSerializableType(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 && IsSerializableElement(type.GetElementType());
            if (IsList(type)) return IsSerializableElement(type.GetGenericArguments()[0]);
            return IsSerializableElement(type);
        }

        static bool IsSerializableElement(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray || IsList(type) || type.IsAbstract || type.IsInterface || type.IsPointer) return false;
            if (type.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(type) || typeof(IEnumerable).IsAssignableFrom(type)) return false;
            // Only value types from the engine's assembly, such as Vector3, count as serializable
            // here, so every engine class fails this test, whereas Unity's serializer also handles
            // some engine classes such as AnimationCurve and Gradient.
            if (type.Assembly == typeof(Object).Assembly) return type.IsValueType;
            return type.IsSerializable;
        }

        static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsComposite(Type type) => !type.IsPrimitive && !type.IsEnum && type != typeof(string) && !typeof(Object).IsAssignableFrom(type) && !type.IsArray && !IsList(type);

        // ---------------- Reading ----------------

        static object Populate(JsonElement json, object target, int depth)
        {
            foreach (var field in SerializedFields(target.GetType()))
            {
                if (Find(json, field, out var value))
                    field.SetValue(target, Read(value, field.FieldType, field.GetValue(target), depth + 1));
                if (!typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(target) == null)
                    field.SetValue(target, Default(field.FieldType, depth + 1));
            }
            return target;
        }

        static bool Find(JsonElement json, FieldInfo field, out JsonElement value)
        {
            if (json.TryGetProperty(field.Name, out value)) return true;
            foreach (var old in field.GetCustomAttributes<FormerlySerializedAsAttribute>())
                if (json.TryGetProperty(old.oldName, out value)) return true;
            return false;
        }

        /// <summary>The value a field takes when the data holds nothing for it: "", an empty array or list, a new instance.</summary>
        static object Default(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (IsList(type)) return Activator.CreateInstance(type);
            if (depth > MaxDepth || type.IsValueType || !IsComposite(type)) return null;
            object instance = Activator.CreateInstance(type, true);
            foreach (var field in SerializedFields(type))
                if (!typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(instance) == null)
                    field.SetValue(instance, Default(field.FieldType, depth + 1));
            return instance;
        }

        static object Read(JsonElement json, Type type, object existing, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type)) return existing;
            if (type == typeof(string))
                return json.ValueKind == JsonValueKind.String ? json.GetString() : json.ValueKind == JsonValueKind.Null ? "" : existing;
            if (type == typeof(bool))
                return json.ValueKind == JsonValueKind.True ? true : json.ValueKind == JsonValueKind.False ? false
                    : json.ValueKind == JsonValueKind.Number ? json.GetDouble() != 0 : existing;
            if (type.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, json.GetInt64());
                if (json.ValueKind == JsonValueKind.String && Enum.TryParse(type, json.GetString(), out object parsed)) return parsed;
                return existing;
            }
            if (type.IsPrimitive)
            {
                if (json.ValueKind != JsonValueKind.Number) return existing;
                if (type == typeof(long)) return json.TryGetInt64(out long l) ? l : (long)json.GetDouble();
                if (type == typeof(ulong)) return json.TryGetUInt64(out ulong u) ? u : (ulong)json.GetDouble();
                if (type == typeof(char)) return (char)json.GetInt32();
                return Convert.ChangeType(json.GetDouble(), type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray || IsList(type))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                if (json.ValueKind == JsonValueKind.Array)
                    foreach (var item in json.EnumerateArray())
                        items.Add(Read(item, element, element.IsValueType ? Activator.CreateInstance(element) : null, depth + 1) ?? Default(element, depth + 1));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (depth > MaxDepth) return existing;
            if (json.ValueKind != JsonValueKind.Object) return existing ?? Default(type, depth);
            object target = existing ?? Activator.CreateInstance(type, true);
            return Populate(json, target, depth);
        }

        // ---------------- Writing ----------------

        static void WriteObject(Utf8JsonWriter writer, object obj, int depth)
        {
            writer.WriteStartObject();
            foreach (var field in SerializedFields(obj.GetType()))
            {
                if (depth >= MaxDepth && IsComposite(field.FieldType)) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(obj), field.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
                return;
            }
            if (type == typeof(string)) { writer.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { writer.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { WriteNumber(writer, (float)value); return; }
            if (type == typeof(double)) { WriteNumber(writer, (double)value); return; }
            if (type == typeof(ulong)) { writer.WriteNumberValue((ulong)value); return; }
            if (type == typeof(char)) { writer.WriteNumberValue((char)value); return; }
            if (type.IsPrimitive) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || IsList(type))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(writer, item, element, depth);
                writer.WriteEndArray();
                return;
            }
            WriteObject(writer, value ?? Activator.CreateInstance(type, true), depth);
        }

        static void WriteNumber(Utf8JsonWriter writer, float value)
        {
            if (float.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteRawValue(float.IsNaN(value) ? "NaN" : value > 0 ? "Infinity" : "-Infinity", true);
        }

        static void WriteNumber(Utf8JsonWriter writer, double value)
        {
            if (double.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteRawValue(double.IsNaN(value) ? "NaN" : value > 0 ? "Infinity" : "-Infinity", true);
        }
    }
}
