// Stand-in for the Unity engine: JsonUtility with Unity's rules (public and [SerializeField] fields only, no properties, enums as
// numbers, nested [Serializable] types, arrays and List<T>, null strings/arrays/objects written as empty values), done by Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityJsonContractResolver(),
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            Culture = CultureInfo.InvariantCulture,
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            UnityJsonContractResolver.Depth = 0;
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                Serializer.Serialize(writer, obj, obj.GetType());
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!UnityJsonContractResolver.IsComposite(type) || typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            try
            {
                using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject) throw new ArgumentException("JSON must represent an object type.");
                return Serializer.Deserialize(reader, type);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    internal sealed class UnityJsonContractResolver : DefaultContractResolver
    {
        const int DepthLimit = 10;
        static readonly Assembly StandIn = typeof(JsonUtility).Assembly;
        [ThreadStatic] internal static int Depth;

        // Types written as JSON objects: user classes and structs, and the engine's value types.
        internal static bool IsComposite(Type t) =>
            !t.IsPrimitive && t != typeof(string) && !t.IsEnum && !t.IsArray && !t.IsPointer && !t.IsInterface && !t.IsAbstract
            && !typeof(Delegate).IsAssignableFrom(t) && !IsSystemType(t);

        static bool IsSystemType(Type t) => t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.", StringComparison.Ordinal));

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool IsSerializableComposite(Type t)
        {
            // A field whose type derives from Object fails this test, so such references are left
            // out of the JSON entirely, whereas Unity writes them as an object holding the
            // instance ID.
            if (!IsComposite(t) || typeof(Object).IsAssignableFrom(t)) return false;
            if (t.Assembly == StandIn && t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsSupportedElement(Type t) =>
            (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t == typeof(string) || t.IsEnum || IsSerializableComposite(t);

        static bool IsSupportedField(Type t)
        {
            if (IsSupportedElement(t)) return true;
            var element = ElementType(t);
            return element != null && (!t.IsArray || t.GetArrayRank() == 1) && IsSupportedElement(element);
        }

        static bool NeedsDepthCheck(Type t) => IsSerializableComposite(t) && !t.IsValueType || ElementType(t) is { } e && IsSerializableComposite(e) && !e.IsValueType;

        internal static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // What Unity writes for a null: "" for strings, [] for arrays and lists, an object with defaults for a serializable class.
        static object EmptyFor(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsList(t)) return Activator.CreateInstance(t);
            if (IsSerializableComposite(t) && Depth < DepthLimit) return Create(t);
            return null;
        }

        // Copies an array or list whose null items Unity would write as empty values.
        static object FillNullItems(object value, Type t)
        {
            var element = ElementType(t);
            if (element == null || element.IsValueType || value is not IList list) return value;
            bool hasNull = false;
            foreach (var item in list) if (item == null) { hasNull = true; break; }
            if (!hasNull) return value;
            IList copy = t.IsArray ? Array.CreateInstance(element, list.Count) : (IList)Activator.CreateInstance(t);
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i] ?? EmptyFor(element);
                if (t.IsArray) copy[i] = item; else copy.Add(item);
            }
            return copy;
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var chain = new List<Type>();
            for (var t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            var members = new List<MemberInfo>();
            foreach (var t in chain)
            {
                // The engine's own base classes (Object, Component, MonoBehaviour...) add nothing.
                if (t.Assembly == StandIn && typeof(Object).IsAssignableFrom(t)) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (IsSupportedField(f.FieldType)) members.Add(f);
                }
            }
            return members;
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = IsComposite(objectType) ? CreateObjectContract(objectType) : base.CreateContract(objectType);
            // Newtonsoft attributes on the game's types mean nothing to Unity.
            contract.Converter = null;
            return contract;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var c = base.CreateObjectContract(objectType);
            c.IsReference = false;
            c.ExtensionDataGetter = null;
            c.ExtensionDataSetter = null;
            c.ItemRequired = null;
            c.ItemConverter = null;
            c.CreatorParameters.Clear();
            c.OverrideCreator = _ => Create(objectType);
            c.OnSerializingCallbacks.Clear();
            c.OnSerializedCallbacks.Clear();
            c.OnDeserializingCallbacks.Clear();
            c.OnDeserializedCallbacks.Clear();
            c.OnErrorCallbacks.Clear();
            c.OnSerializingCallbacks.Add((o, ctx) => Depth++);
            c.OnSerializedCallbacks.Add((o, ctx) => Depth--);
            return c;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            var field = (FieldInfo)member;
            var type = field.FieldType;
            p.PropertyName = field.Name;
            p.Readable = true;
            p.Writable = true;
            p.Ignored = false;
            p.Converter = null;
            p.ItemConverter = null;
            p.Required = Required.Default;
            p.DefaultValue = null;
            p.DefaultValueHandling = null;
            p.NullValueHandling = NullValueHandling.Ignore;
            p.ObjectCreationHandling = ObjectCreationHandling.Replace;
            p.TypeNameHandling = null;
            p.IsReference = null;
            p.ItemIsReference = null;
            p.ReferenceLoopHandling = null;
            p.Order = null;
            p.ShouldDeserialize = null;
            p.GetIsSpecified = null;
            p.SetIsSpecified = null;
            p.ShouldSerialize = NeedsDepthCheck(type) ? _ => Depth < DepthLimit : null;
            p.ValueProvider = new UnityValueProvider(p.ValueProvider, type);
            return p;
        }

        sealed class UnityValueProvider : IValueProvider
        {
            readonly IValueProvider _inner;
            readonly Type _type;
            internal UnityValueProvider(IValueProvider inner, Type type) { _inner = inner; _type = type; }
            public object GetValue(object target) => FillNullItems(_inner.GetValue(target) ?? EmptyFor(_type), _type);
            public void SetValue(object target, object value) => _inner.SetValue(target, value);
        }
    }
}
