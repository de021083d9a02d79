// Replacement for the LitJson library, written from its callers in 002_amazonlib and 001_Assets:
// the error thrown for malformed JSON text and for JSON that does not fit the requested type.
using System;

namespace LitJson
{
    public class JsonException : Exception
    {
        public JsonException()
        {
        }

        public JsonException(string message) : base(message)
        {
        }

        public JsonException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>What a <see cref="JsonData"/> holds; None until it is given a value.</summary>
    public enum JsonType
    {
        None,
        Object,
        Array,
        String,
        Int,
        Long,
        Double,
        Boolean,
    }
}
