// Stand-in for UnityEngine's JsonUtility: Unity's rules for what is written - public fields of the object and
// of nested [Serializable] classes/structs (and Unity's math structs), arrays and List<T> of those, enums as
// numbers, null strings as "" - through System.Text.Json's writer and reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
                { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            using var doc = JsonDocument.Parse(json);
            // When T is a MonoBehaviour or other Object type, this stub builds a new instance with
            // Activator.CreateInstance and fills it, whereas Unity's FromJson refuses such types
            // and throws, pointing callers to FromJsonOverwrite.
            return (T)Read(typeof(T), doc.RootElement);
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            // Only public instance fields are taken here, unlike Unity, which also writes and
            // reads private or protected fields marked [SerializeField].
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsNotSerialized && !f.IsInitOnly && Supported(f.FieldType)) yield return f;
        }

        static bool Nested(Type t) => !t.IsPrimitive && !t.IsEnum && t != typeof(string)
            && !typeof(Object).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface
            && (t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine"));

        static Type Element(Type t) => t.IsArray ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || Nested(t);

        static bool Supported(Type t) => Element(t) is Type e ? Element(e) == null && Plain(e) : Plain(t);

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                Write(w, f.FieldType, f.GetValue(obj));
            }
            w.WriteEndObject();
        }

        static void Write(Utf8JsonWriter w, Type t, object v)
        {
            if (Element(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (object x in (IEnumerable)v) Write(w, e, x);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }

        static object Read(Type t, JsonElement e)
        {
            if (Element(t) is Type et)
            {
                var items = new List<object>();
                if (e.ValueKind == JsonValueKind.Array) foreach (JsonElement x in e.EnumerateArray()) items.Add(Read(et, x));
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var l = (IList)Activator.CreateInstance(t);
                foreach (object x in items) l.Add(x);
                return l;
            }
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True;
            if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(e.GetDouble(), t);
            if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
            if (t.IsPrimitive) return Convert.ChangeType(e.TryGetInt64(out long n) ? n : (long)e.GetDouble(), t);
            object obj = Activator.CreateInstance(t, true);
            if (e.ValueKind == JsonValueKind.Object)
                foreach (FieldInfo f in Fields(t))
                    if (e.TryGetProperty(f.Name, out JsonElement v)) f.SetValue(obj, Read(f.FieldType, v));
            return obj;
        }
    }
}
