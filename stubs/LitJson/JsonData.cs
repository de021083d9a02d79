// Replacement for the LitJson library, written from its callers in 002_amazonlib and 001_Assets:
// a JSON value (object with ordered keys, array, string, number, boolean) that the callers index, enumerate, test,
// convert to .NET values (casts, TryGetValue) and write back as JSON text. A JSON null inside an object or array is
// held as a C# null; a missing key reads as null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LitJson
{
    /// <summary>
    /// A JsonData starts as None and becomes an empty object or array the first time it is used as
    /// one (string indexer, Keys, Add, int indexer). A scalar keeps its value in _value; an object
    /// keeps a dictionary plus a key list that fixes the write order. Casts, Add and
    /// TryGetValue&lt;T&gt; all go through JsonMapper.
    /// </summary>
    public class JsonData : IEnumerable, IEquatable<JsonData>
    {
        JsonType _type;
        object _value;                                   // string, bool, int, long or double
        List<JsonData> _array;
        Dictionary<string, JsonData> _object;
        List<string> _keys;                              // the object's keys in insertion order

        public JsonData()
        {
        }

        public JsonData(bool value) { _type = JsonType.Boolean; _value = value; }
        public JsonData(int value) { _type = JsonType.Int; _value = value; }
        public JsonData(long value) { _type = JsonType.Long; _value = value; }
        public JsonData(double value) { _type = JsonType.Double; _value = value; }

        public JsonData(string value)
        {
            _type = JsonType.String;
            _value = value ?? "";
        }

        public static implicit operator JsonData(bool value) { return new JsonData(value); }
        public static implicit operator JsonData(int value) { return new JsonData(value); }
        public static implicit operator JsonData(long value) { return new JsonData(value); }
        public static implicit operator JsonData(double value) { return new JsonData(value); }
        public static implicit operator JsonData(string value) { return value == null ? null : new JsonData(value); }

        public static explicit operator bool(JsonData data) { return (bool)Convert(data, typeof(bool)); }
        /// <summary>
        /// Every cast goes through JsonMapper, so a string holding a number casts to int and a
        /// number casts to string. LitJson's casts throw InvalidCastException unless the value
        /// already holds that type.
        /// </summary>
        public static explicit operator int(JsonData data) { return (int)Convert(data, typeof(int)); }
        public static explicit operator long(JsonData data) { return (long)Convert(data, typeof(long)); }
        public static explicit operator ulong(JsonData data) { return (ulong)Convert(data, typeof(ulong)); }
        public static explicit operator float(JsonData data) { return (float)Convert(data, typeof(float)); }
        public static explicit operator double(JsonData data) { return (double)Convert(data, typeof(double)); }
        public static explicit operator string(JsonData data) { return data == null ? null : (string)Convert(data, typeof(string)); }

        public bool IsObject { get { return _type == JsonType.Object; } }
        public bool IsArray { get { return _type == JsonType.Array; } }
        public bool IsString { get { return _type == JsonType.String; } }
        public bool IsInt { get { return _type == JsonType.Int; } }
        public bool IsLong { get { return _type == JsonType.Long; } }
        public bool IsDouble { get { return _type == JsonType.Double; } }
        public bool IsBoolean { get { return _type == JsonType.Boolean; } }

        /// <summary>The value as an int (a number, or a string holding one); InvalidCastException otherwise.</summary>
        public int GetInt()
        {
            return (int)this;
        }

        /// <summary>The value as a string (a number's or boolean's text too).</summary>
        public string GetString()
        {
            return (string)this;
        }

        public JsonType GetJsonType()
        {
            return _type;
        }

        /// <summary>Makes this an empty value of the given type (an empty object or array, "", 0, false).</summary>
        public void SetJsonType(JsonType type)
        {
            if (type == _type)
                return;
            _type = type;
            _array = null;
            _object = null;
            _keys = null;
            switch (type)
            {
                case JsonType.Object: _object = new Dictionary<string, JsonData>(); _keys = new List<string>(); _value = null; break;
                case JsonType.Array: _array = new List<JsonData>(); _value = null; break;
                case JsonType.String: _value = ""; break;
                case JsonType.Int: _value = 0; break;
                case JsonType.Long: _value = 0L; break;
                case JsonType.Double: _value = 0.0; break;
                case JsonType.Boolean: _value = false; break;
                default: _value = null; break;
            }
        }

        /// <summary>Number of elements of an array or properties of an object; 0 for a value still None.</summary>
        public int Count
        {
            get
            {
                if (_type == JsonType.Array)
                    return _array.Count;
                if (_type == JsonType.Object)
                    return _keys.Count;
                // A None value counts 0 here, whereas LitJson throws InvalidOperationException for
                // a value that is not yet a collection.
                if (_type == JsonType.None)
                    return 0;
                throw new InvalidOperationException("A JSON " + _type + " has no Count");
            }
        }

        /// <summary>The object's keys in order (a value still None becomes an empty object).</summary>
        public ICollection<string> Keys
        {
            get { return AsObject()._keys.AsReadOnly(); }
        }

        public JsonData this[string key]
        {
            get
            {
                JsonData value;
                AsObject()._object.TryGetValue(key, out value);
                return value;
            }
            set
            {
                AsObject();
                if (!_object.ContainsKey(key))
                    _keys.Add(key);
                _object[key] = value;
            }
        }

        public JsonData this[int index]
        {
            get
            {
                if (_type == JsonType.Object)
                    return _object[_keys[index]];
                return AsArray()._array[index];
            }
            set
            {
                if (_type == JsonType.Object)
                    _object[_keys[index]] = value;
                else
                    AsArray()._array[index] = value;
            }
        }

        /// <summary>Appends to an array (a value still None becomes an array); returns the new element's index.</summary>
        public int Add(object value)
        {
            // Any .NET value is wrapped through its JSON text here. LitJson wraps only JSON
            // scalars and JsonData, and throws ArgumentException for other types.
            AsArray()._array.Add(ToJsonData(value));
            return _array.Count - 1;
        }

        public bool ContainsKey(string key)
        {
            return _type == JsonType.Object && _object.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            if (_type != JsonType.Object || !_object.Remove(key))
                return false;
            _keys.Remove(key);
            return true;
        }

        public bool Remove(JsonData element)
        {
            return _type == JsonType.Array && _array.Remove(element);
        }

        public void RemoveAt(int index)
        {
            if (_type == JsonType.Object)
            {
                _object.Remove(_keys[index]);
                _keys.RemoveAt(index);
            }
            else
                AsArray()._array.RemoveAt(index);
        }

        public void Clear()
        {
            if (_type == JsonType.Object)
            {
                _object.Clear();
                _keys.Clear();
            }
            else if (_type == JsonType.Array)
                _array.Clear();
        }

        /// <summary>The value under <paramref name="key"/> if this is an object that holds it (a JSON null gives false).</summary>
        public bool TryGetValue(string key, out JsonData value)
        {
            value = null;
            return _type == JsonType.Object && _object.TryGetValue(key, out value) && value != null;
        }

        /// <summary>
        /// The value under <paramref name="key"/> converted to T (numbers, strings, booleans, enums, or any type the
        /// mapper fills); false when the key is missing, null, or its value does not convert.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            value = default(T);
            JsonData data;
            if (!TryGetValue(key, out data))
                return false;
            try
            {
                value = (T)JsonMapper.ToObject(data, typeof(T));
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is JsonException)
            {
                return false;
            }
        }

        public IEnumerator GetEnumerator()
        {
            if (_type == JsonType.Array)
                return _array.GetEnumerator();
            // An object enumerates its values here, whereas LitJson enumerates its key-value
            // pairs.
            if (_type == JsonType.Object)
                return Values().GetEnumerator();
            if (_type == JsonType.None)
                return new JsonData[0].GetEnumerator();
            throw new InvalidOperationException("A JSON " + _type + " can't be enumerated");
        }

        /// <summary>The properties of an object, in order.</summary>
        public IEnumerable<KeyValuePair<string, JsonData>> Properties()
        {
            if (_type != JsonType.Object)
                yield break;
            foreach (var key in _keys)
                yield return new KeyValuePair<string, JsonData>(key, _object[key]);
        }

        IEnumerable<JsonData> Values()
        {
            foreach (var key in _keys)
                yield return _object[key];
        }

        public string ToJson()
        {
            var writer = new JsonWriter();
            ToJson(writer);
            return writer.ToString();
        }

        public void ToJson(JsonWriter writer)
        {
            Write(this, writer);
        }

        internal static void Write(JsonData data, JsonWriter writer)
        {
            if (data == null)
            {
                writer.WriteNull();
                return;
            }
            switch (data._type)
            {
                case JsonType.Object:
                    writer.WriteObjectStart();
                    foreach (var key in data._keys)
                    {
                        writer.WritePropertyName(key);
                        Write(data._object[key], writer);
                    }
                    writer.WriteObjectEnd();
                    break;
                case JsonType.Array:
                    writer.WriteArrayStart();
                    foreach (var item in data._array)
                        Write(item, writer);
                    writer.WriteArrayEnd();
                    break;
                case JsonType.String: writer.Write((string)data._value); break;
                case JsonType.Int: writer.Write((int)data._value); break;
                case JsonType.Long: writer.Write((long)data._value); break;
                case JsonType.Double: writer.Write((double)data._value); break;
                case JsonType.Boolean: writer.Write((bool)data._value); break;
                default: writer.WriteNull(); break;
            }
        }

        /// <summary>A string's own text, a number's or boolean's JSON text, or an object's or array's JSON.</summary>
        public override string ToString()
        {
            switch (_type)
            {
                case JsonType.String: return (string)_value;
                case JsonType.Boolean: return (bool)_value ? "True" : "False";
                case JsonType.Int:
                case JsonType.Long:
                case JsonType.Double: return ((IFormattable)_value).ToString(null, CultureInfo.InvariantCulture);
                case JsonType.None: return "";
                // An object or array gives its JSON text here, whereas LitJson's ToString gives a
                // fixed label for them.
                default: return ToJson();
            }
        }

        public bool Equals(JsonData other)
        {
            if (other == null || other._type != _type)
                return false;
            switch (_type)
            {
                case JsonType.None: return true;
                case JsonType.Array:
                    if (_array.Count != other._array.Count)
                        return false;
                    for (int i = 0; i < _array.Count; i++)
                        if (!Equals(_array[i], other._array[i]))
                            return false;
                    return true;
                // Objects and arrays compare element by element here, with objects matched by key
                // in any order. LitJson compares their containers by reference.
                case JsonType.Object:
                    if (_keys.Count != other._keys.Count)
                        return false;
                    foreach (var pair in _object)
                    {
                        JsonData o;
                        if (!other._object.TryGetValue(pair.Key, out o) || !Equals(pair.Value, o))
                            return false;
                    }
                    return true;
                default: return _value.Equals(other._value);
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as JsonData);
        }

        public override int GetHashCode()
        {
            return _value != null ? _value.GetHashCode() : (int)_type;
        }

        // the raw scalar (string, bool, int, long, double), or null for an object, array or None
        internal object RawValue { get { return _value; } }

        JsonData AsObject()
        {
            if (_type == JsonType.None)
                SetJsonType(JsonType.Object);
            if (_type != JsonType.Object)
                throw new InvalidOperationException("A JSON " + _type + " is not an object");
            return this;
        }

        JsonData AsArray()
        {
            if (_type == JsonType.None)
                SetJsonType(JsonType.Array);
            if (_type != JsonType.Array)
                throw new InvalidOperationException("A JSON " + _type + " is not an array");
            return this;
        }

        static JsonData ToJsonData(object value)
        {
            if (value == null || value is JsonData)
                return (JsonData)value;
            return JsonMapper.ToObject(JsonMapper.ToJson(value)); // a .NET value: through its JSON text
        }

        static object Convert(JsonData data, Type type)
        {
            if (data == null)
                throw new InvalidCastException("JSON null can't be cast to " + type.Name);
            return JsonMapper.ToObject(data, type);
        }
    }
}
