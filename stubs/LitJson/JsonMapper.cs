// Replacement for the LitJson library, written from its callers in 002_amazonlib and 001_Assets:
// maps .NET objects to JSON text and back by reflection. An object maps to a JSON object of its public instance
// fields and its public read-write properties (members marked with an attribute named Hidden are left out);
// lists and arrays map to JSON arrays, dictionaries to JSON objects, enums to their numbers, nullables to their
// value or null. Unknown properties in the text are skipped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace LitJson
{
    public static class JsonMapper
    {
        const int MaxDepth = 100;

        class Member
        {
            public string Name;
            public Type Type;
            public FieldInfo Field;
            public PropertyInfo Property;

            public object Get(object o) { return Field != null ? Field.GetValue(o) : Property.GetValue(o, null); }
            public void Set(object o, object v) { if (Field != null) Field.SetValue(o, v); else Property.SetValue(o, v, null); }
        }

        static readonly Dictionary<Type, List<Member>> _members = new Dictionary<Type, List<Member>>();

        // ---- .NET to JSON ----

        public static string ToJson(object obj)
        {
            var writer = new JsonWriter();
            ToJson(obj, writer);
            return writer.ToString();
        }

        public static void ToJson(object obj, JsonWriter writer)
        {
            WriteValue(obj, writer, 0);
        }

        static void WriteValue(object obj, JsonWriter writer, int depth)
        {
            if (depth > MaxDepth)
                throw new JsonException("Max allowed object depth reached while writing " + obj.GetType());
            if (obj == null) { writer.WriteNull(); return; }
            var data = obj as JsonData;
            if (data != null) { JsonData.Write(data, writer); return; }
            if (obj is string) { writer.Write((string)obj); return; }
            if (obj is bool) { writer.Write((bool)obj); return; }
            if (obj is char) { writer.Write(obj.ToString()); return; }
            if (obj is float) { writer.Write((float)obj); return; }
            if (obj is double) { writer.Write((double)obj); return; }
            if (obj is decimal) { writer.Write((decimal)obj); return; }
            if (obj is ulong) { writer.Write((ulong)obj); return; }
            if (obj is Enum)
            {
                if (Enum.GetUnderlyingType(obj.GetType()) == typeof(ulong))
                    writer.Write(System.Convert.ToUInt64(obj));
                else
                    writer.Write(System.Convert.ToInt64(obj));
                return;
            }
            if (obj is int || obj is short || obj is sbyte || obj is byte || obj is ushort) { writer.Write(System.Convert.ToInt32(obj)); return; }
            if (obj is long || obj is uint) { writer.Write(System.Convert.ToInt64(obj)); return; }
            // DateTime is written in the round-trip "o" form, for example
            // 2000-01-02T03:04:05.0000000Z; LitJson writes it with the invariant culture's default
            // pattern instead.
            if (obj is DateTime) { writer.Write(((DateTime)obj).ToString("o", CultureInfo.InvariantCulture)); return; }
            if (obj is Guid) { writer.Write(obj.ToString()); return; }

            var dictionary = obj as IDictionary;
            if (dictionary != null)
            {
                writer.WriteObjectStart();
                foreach (DictionaryEntry entry in dictionary)
                {
                    writer.WritePropertyName(System.Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    WriteValue(entry.Value, writer, depth + 1);
                }
                writer.WriteObjectEnd();
                return;
            }
            var list = obj as IEnumerable;
            if (list != null)
            {
                writer.WriteArrayStart();
                foreach (var item in list)
                    WriteValue(item, writer, depth + 1);
                writer.WriteArrayEnd();
                return;
            }

            writer.WriteObjectStart();
            foreach (var member in MembersOf(obj.GetType()))
            {
                writer.WritePropertyName(member.Name);
                WriteValue(member.Get(obj), writer, depth + 1);
            }
            writer.WriteObjectEnd();
        }

        // ---- JSON text to JsonData ----

        /// <summary>Reads JSON text into a JsonData; empty text gives a JsonData of type None.</summary>
        public static JsonData ToObject(string json)
        {
            if (json == null)
                throw new ArgumentNullException("json");
            return ToObject(new JsonReader(json));
        }

        public static JsonData ToObject(TextReader reader)
        {
            return ToObject(new JsonReader(reader));
        }

        public static JsonData ToObject(JsonReader reader)
        {
            if (!reader.Read())
                return new JsonData();
            var data = ReadData(reader) ?? new JsonData();
            // Any text after the first value throws here, whereas LitJson's mapper reads one value
            // and leaves the rest of the reader unread.
            if (reader.Read())
                throw new JsonException("Unexpected text after the JSON value");
            return data;
        }

        // reads the value whose first token is the current one
        static JsonData ReadData(JsonReader reader)
        {
            switch (reader.Token)
            {
                case JsonToken.Null: return null;
                case JsonToken.String: return new JsonData((string)reader.Value);
                case JsonToken.Int: return new JsonData((int)reader.Value);
                case JsonToken.Long: return new JsonData((long)reader.Value);
                case JsonToken.Double: return new JsonData((double)reader.Value);
                case JsonToken.Boolean: return new JsonData((bool)reader.Value);
                case JsonToken.ArrayStart:
                    var array = new JsonData();
                    array.SetJsonType(JsonType.Array);
                    while (Next(reader) != JsonToken.ArrayEnd)
                        array.Add(ReadData(reader));
                    return array;
                case JsonToken.ObjectStart:
                    var obj = new JsonData();
                    obj.SetJsonType(JsonType.Object);
                    while (Next(reader) != JsonToken.ObjectEnd)
                    {
                        var name = (string)reader.Value;
                        Next(reader);
                        obj[name] = ReadData(reader);
                    }
                    return obj;
                default:
                    throw new JsonException("Unexpected token " + reader.Token);
            }
        }

        static JsonToken Next(JsonReader reader)
        {
            if (!reader.Read())
                throw new JsonException("Unexpected end of JSON text");
            return reader.Token;
        }

        // ---- JSON to .NET ----

        public static T ToObject<T>(string json)
        {
            return (T)ToObject(ToObject(json), typeof(T));
        }

        public static T ToObject<T>(TextReader reader)
        {
            return (T)ToObject(ToObject(reader), typeof(T));
        }

        public static T ToObject<T>(JsonReader reader)
        {
            return (T)ToObject(ToObject(reader), typeof(T));
        }

        public static object ToObject(string json, Type type)
        {
            return ToObject(ToObject(json), type);
        }

        /// <summary>Converts a JsonData to an instance of <paramref name="type"/>.</summary>
        public static object ToObject(JsonData data, Type type)
        {
            if (type == typeof(JsonData))
                return data;
            if (data == null || data.GetJsonType() == JsonType.None)
            {
                if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    throw new JsonException("Can't assign null to a " + type);
                return null;
            }
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                type = underlying;

            var raw = data.RawValue;
            if (raw != null)
                return ConvertScalar(raw, type);

            if (data.IsArray)
            {
                if (type.IsArray)
                {
                    var elementType = type.GetElementType();
                    var array = Array.CreateInstance(elementType, data.Count);
                    for (int i = 0; i < data.Count; i++)
                        array.SetValue(ToObject(data[i], elementType), i);
                    return array;
                }
                var itemType = GenericArgument(type, typeof(IList<>)) ?? GenericArgument(type, typeof(ICollection<>)) ?? GenericArgument(type, typeof(IEnumerable<>)) ?? typeof(object);
                var listType = type.IsInterface || type == typeof(object) ? typeof(List<>).MakeGenericType(itemType) : type;
                var list = Create(listType);
                var ilist = list as IList;
                var add = ilist == null ? listType.GetMethod("Add", new[] { itemType }) : null;
                if (ilist == null && add == null)
                    throw new JsonException("Can't read a JSON array into a " + type);
                foreach (JsonData item in data)
                {
                    var value = ToObject(item, itemType);
                    if (ilist != null)
                        ilist.Add(value);
                    else
                        add.Invoke(list, new[] { value });
                }
                return list;
            }

            // a JSON object
            if (type == typeof(object))
                return data;
            var dictArgs = GenericArguments(type, typeof(IDictionary<,>));
            if (dictArgs != null || typeof(IDictionary).IsAssignableFrom(type))
            {
                var keyType = dictArgs != null ? dictArgs[0] : typeof(string);
                var valueType = dictArgs != null ? dictArgs[1] : typeof(object);
                var dictType = type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : type;
                var dict = (IDictionary)Create(dictType);
                foreach (var pair in data.Properties())
                    dict[ConvertScalar(pair.Key, keyType)] = ToObject(pair.Value, valueType);
                return dict;
            }

            var instance = Create(type);
            var members = MembersOf(type);
            foreach (var pair in data.Properties())
            {
                // If no member name matches exactly, a name that differs only in case is taken, so
                // "userid" fills UserId; LitJson matches member names exactly.
                var member = members.Find(m => m.Name == pair.Key) ?? members.Find(m => string.Equals(m.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
                if (member != null)
                    member.Set(instance, ToObject(pair.Value, member.Type));
            }
            return instance;
        }

        static object ConvertScalar(object raw, Type type)
        {
            if (type.IsInstanceOfType(raw))
                return raw;
            var s = raw as string;
            try
            {
                if (type.IsEnum)
                    return s != null ? Enum.Parse(type, s, true) : Enum.ToObject(type, raw);
                // Any scalar is turned into text here, so 5 read into a string member becomes "5";
                // LitJson throws JsonException when a number or boolean meets a string member.
                if (type == typeof(string))
                    return System.Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (type == typeof(DateTime) && s != null)
                    return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (type == typeof(Guid) && s != null)
                    return new Guid(s);
                if (type == typeof(object))
                    return raw;
                if (raw is bool && type != typeof(bool) || type == typeof(bool) && !(raw is bool))
                    throw new InvalidCastException("Can't read " + raw + " as a " + type);
                // Any IConvertible conversion is accepted, so 3.7 read into an int becomes 4 and
                // "12" becomes 12; LitJson throws JsonException for these, having only a few fixed
                // importers such as int to long or double to decimal.
                if (typeof(IConvertible).IsAssignableFrom(type))
                    return System.Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                throw new JsonException("Can't read '" + raw + "' as a " + type, e);
            }
            throw new InvalidCastException("Can't read '" + raw + "' as a " + type);
        }

        static object Create(Type type)
        {
            if (type.IsAbstract || type.IsInterface)
                throw new JsonException("Can't create an instance of " + type);
            return Activator.CreateInstance(type, true);
        }

        static Type GenericArgument(Type type, Type generic)
        {
            var args = GenericArguments(type, generic);
            return args != null ? args[0] : null;
        }

        static Type[] GenericArguments(Type type, Type generic)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == generic)
                return type.GetGenericArguments();
            foreach (var i in type.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == generic)
                    return i.GetGenericArguments();
            return null;
        }

        static List<Member> MembersOf(Type type)
        {
            lock (_members)
            {
                List<Member> members;
                if (_members.TryGetValue(type, out members))
                    return members;
                members = new List<Member>();
                // Fields marked readonly, and properties without both a public getter and a public
                // setter, are neither written nor read; LitJson's ToJson also writes readonly
                // fields and read-only properties.
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (!f.IsInitOnly && !f.IsNotSerialized && !IsHidden(f))
                        members.Add(new Member { Name = f.Name, Type = f.FieldType, Field = f });
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod() != null && !IsHidden(p))
                        members.Add(new Member { Name = p.Name, Type = p.PropertyType, Property = p });
                _members[type] = members;
                return members;
            }
        }

        // the product marks members kept out of its JSON with an attribute named Hidden (vib.scene.Hidden)
        static bool IsHidden(MemberInfo member)
        {
            foreach (var a in member.GetCustomAttributes(true))
                if (a.GetType().Name == "HiddenAttribute" || a.GetType().Name == "Hidden")
                    return true;
            return false;
        }
    }
}
