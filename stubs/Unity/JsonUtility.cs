// Stand-in for Unity's UnityEngine.JsonUtility: Unity's serialisation rules over Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            DateParseHandling = DateParseHandling.None
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return "";
            var sw = new StringWriter { NewLine = "\n" };
            using (var writer = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                serializer.Serialize(writer, obj);
            return sw.ToString();
        }

        // Runs T's parameterless constructor, then sets the fields present in the text; malformed text throws ArgumentException.
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default(T);
            try
            {
                // Unity throws ArgumentException unless T is a serialisable class or struct, so it
                // refuses an array, list or primitive T. This stub reads them as Newtonsoft.Json
                // does.
                using (var reader = new JsonTextReader(new StringReader(json)))
                    return serializer.Deserialize<T>(reader);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, ex);
            }
        }

        // Public fields and [SerializeField] fields, base class first, in declaration order; no properties,
        // static or readonly fields; only field types Unity serialises.
        sealed class UnityRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    chain.Insert(0, t);
                var members = new List<MemberInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serialisable(f.FieldType, true))
                            members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.Ignored = false;
                // Values are written by their runtime type. A subclass instance in a field
                // declared as its base class therefore gets its extra fields written too, whereas
                // Unity writes only the fields of the declared type.
                p.ValueProvider = new NullFilling(p.ValueProvider, p.PropertyType);
                return p;
            }

            static bool Serialisable(Type t, bool allowList)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string))
                    return true;
                Type elem = ElementType(t);
                if (elem != null)
                    return allowList && Serialisable(elem, false);
                if (t.IsGenericType || t.IsAbstract || t.IsInterface || t.Assembly == typeof(object).Assembly)
                    return false;
                return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
            }
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray)
                return t.GetArrayRank() == 1 ? t.GetElementType() : typeof(void);
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        // Unity writes a null string as "", a null array or list as [] and a null object as one of default values.
        sealed class NullFilling : IValueProvider
        {
            readonly IValueProvider inner;
            readonly Type type;

            public NullFilling(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public void SetValue(object target, object value) => inner.SetValue(target, value);

            public object GetValue(object target) => Fill(inner.GetValue(target), type);

            static object Fill(object v, Type t)
            {
                if (t == typeof(string))
                    return v ?? "";
                Type elem = ElementType(t);
                if (elem == null)
                    return v ?? (t.IsValueType ? null : Activator.CreateInstance(t, true));
                if (v == null)
                    return t.IsArray ? Array.CreateInstance(elem, 0) : Activator.CreateInstance(t);
                var items = (IList)v;
                if (elem.IsValueType || !items.Contains(null))
                    return v;
                IList copy = t.IsArray ? Array.CreateInstance(elem, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                {
                    object item = items[i] ?? Fill(null, elem);
                    if (t.IsArray)
                        copy[i] = item;
                    else
                        copy.Add(item);
                }
                return copy;
            }
        }
    }
}
