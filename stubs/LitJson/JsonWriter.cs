// Replacement for the LitJson library, written from its callers in 002_amazonlib and 001_Assets:
// writes JSON text token by token (objects, arrays, property names, values), compact or indented.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LitJson
{
    public class JsonWriter
    {
        enum Context { Top, Object, Array }

        class Level
        {
            public Context Context;
            public int Count;            // values written at this level
            public bool ExpectingValue;  // a property name was written, its value not yet
        }

        readonly TextWriter _writer;
        readonly Stack<Level> _levels = new Stack<Level>();

        public bool PrettyPrint { get; set; }
        public int IndentValue { get; set; }
        public TextWriter TextWriter { get { return _writer; } }

        public JsonWriter() : this(new StringBuilder())
        {
        }

        public JsonWriter(StringBuilder sb) : this(new StringWriter(sb, CultureInfo.InvariantCulture))
        {
        }

        public JsonWriter(TextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");
            _writer = writer;
            IndentValue = 4;
            _levels.Push(new Level { Context = Context.Top });
        }

        public void WriteObjectStart()
        {
            BeforeValue();
            _writer.Write('{');
            _levels.Push(new Level { Context = Context.Object });
        }

        public void WriteObjectEnd()
        {
            var level = _levels.Peek();
            if (level.Context != Context.Object || level.ExpectingValue)
                throw new JsonException("Can't close an object here");
            _levels.Pop();
            if (level.Count > 0)
                NewLine();
            _writer.Write('}');
        }

        public void WriteArrayStart()
        {
            BeforeValue();
            _writer.Write('[');
            _levels.Push(new Level { Context = Context.Array });
        }

        public void WriteArrayEnd()
        {
            var level = _levels.Peek();
            if (level.Context != Context.Array)
                throw new JsonException("Can't close an array here");
            _levels.Pop();
            if (level.Count > 0)
                NewLine();
            _writer.Write(']');
        }

        public void WritePropertyName(string name)
        {
            var level = _levels.Peek();
            if (level.Context != Context.Object || level.ExpectingValue)
                throw new JsonException("Can't write a property name here");
            if (level.Count > 0)
                _writer.Write(',');
            NewLine();
            WriteString(name);
            // LitJson pads property names with spaces so the colons line up under PrettyPrint;
            // this stub writes ": " right after each name.
            _writer.Write(PrettyPrint ? ": " : ":");
            level.ExpectingValue = true;
        }

        public void Write(string value)
        {
            BeforeValue();
            if (value == null)
                _writer.Write("null");
            else
                WriteString(value);
        }

        public void Write(bool value)
        {
            BeforeValue();
            _writer.Write(value ? "true" : "false");
        }

        public void Write(int value)
        {
            BeforeValue();
            _writer.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        public void Write(long value)
        {
            BeforeValue();
            _writer.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        public void Write(ulong value)
        {
            BeforeValue();
            _writer.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        public void Write(decimal value)
        {
            BeforeValue();
            _writer.Write(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Writes a float with the fewest digits that read back as the same float.</summary>
        public void Write(float value)
        {
            WriteNumber(value.ToString("R", CultureInfo.InvariantCulture), float.IsNaN(value) || float.IsInfinity(value));
        }

        public void Write(double value)
        {
            WriteNumber(value.ToString("R", CultureInfo.InvariantCulture), double.IsNaN(value) || double.IsInfinity(value));
        }

        public void WriteNull()
        {
            BeforeValue();
            _writer.Write("null");
        }

        // a double always carries a '.' or exponent, so that it reads back as a double
        void WriteNumber(string text, bool notFinite)
        {
            if (notFinite)
                throw new JsonException("JSON has no value for " + text);
            BeforeValue();
            _writer.Write(text);
            if (text.IndexOf('.') < 0 && text.IndexOf('E') < 0)
                _writer.Write(".0");
        }

        /// <summary>
        /// Only the nesting state is reset here; LitJson's Reset also empties its own
        /// StringBuilder, while this stub keeps the text already written.
        /// </summary>
        public void Reset()
        {
            _levels.Clear();
            _levels.Push(new Level { Context = Context.Top });
        }

        public override string ToString()
        {
            // LitJson gives an empty string when it was built on a caller's TextWriter; this stub
            // returns that writer's ToString in every case.
            return _writer.ToString();
        }

        void BeforeValue()
        {
            var level = _levels.Peek();
            switch (level.Context)
            {
                case Context.Object:
                    if (!level.ExpectingValue)
                        throw new JsonException("A value in an object needs a property name first");
                    level.ExpectingValue = false;
                    break;
                case Context.Array:
                    if (level.Count > 0)
                        _writer.Write(',');
                    NewLine();
                    break;
                case Context.Top:
                    if (level.Count > 0)
                        throw new JsonException("A JSON text holds one value");
                    break;
            }
            level.Count++;
        }

        void NewLine()
        {
            if (!PrettyPrint)
                return;
            _writer.Write('\n');
            _writer.Write(new string(' ', (_levels.Count - 1) * IndentValue));
        }

        void WriteString(string s)
        {
            _writer.Write('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _writer.Write("\\\""); break;
                    case '\\': _writer.Write("\\\\"); break;
                    case '\n': _writer.Write("\\n"); break;
                    case '\r': _writer.Write("\\r"); break;
                    case '\t': _writer.Write("\\t"); break;
                    case '\b': _writer.Write("\\b"); break;
                    case '\f': _writer.Write("\\f"); break;
                    default:
                        if (c < 0x20)
                            _writer.Write("\\u" + ((int)c).ToString("x4"));
                        else
                            _writer.Write(c);
                        break;
                }
            }
            _writer.Write('"');
        }
    }
}
