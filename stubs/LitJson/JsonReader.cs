// Replacement for the LitJson library, written from its callers in 002_amazonlib and 001_Assets:
// a pull reader over JSON text. Read() moves to the next token; on malformed text it throws JsonException and
// ExpectedSymbols() tells which symbols would have been accepted there (the callers use it to mend merged text).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LitJson
{
    public enum JsonToken
    {
        None,
        ObjectStart,
        PropertyName,
        ObjectEnd,
        ArrayStart,
        ArrayEnd,
        Int,
        Long,
        Double,
        String,
        Boolean,
        Null,
    }

    public class JsonReader
    {
        // what the parser accepts next
        enum State { Value, ValueOrArrayEnd, NameOrObjectEnd, Name, Colon, CommaOrObjectEnd, CommaOrArrayEnd, End }

        const int ValueSymbol = -1;     // any value: '{', '[', '"', a number, true, false, null
        const int EndOfInput = -2;

        readonly TextReader _reader;
        readonly Stack<bool> _containers = new Stack<bool>();   // true: object, false: array
        readonly StringBuilder _buffer = new StringBuilder();
        State _state = State.Value;
        State _failedState;
        bool _failed;
        bool _started;                  // a symbol was read: empty text has no value, and no error

        public JsonToken Token { get; private set; }
        public object Value { get; private set; }
        public bool EndOfJson { get; private set; }

        public JsonReader(string json) : this(new StringReader(json))
        {
        }

        public JsonReader(TextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");
            _reader = reader;
        }

        /// <summary>
        /// After a failed Read(): the symbols the parser would have accepted where it failed, keyed by their character
        /// code (',' is 44, ':' 58, '}' 125, ']' 93; -1 stands for any value, -2 for the end of the text). Each value is
        /// the list of character codes of that symbol. Null while no Read() has failed.
        /// </summary>
        public IDictionary<int, int[]> ExpectedSymbols()
        {
            if (!_failed)
                return null;
            var map = new Dictionary<int, int[]>();
            foreach (int symbol in Expected(_failedState))
                map[symbol] = symbol == ValueSymbol ? new[] { (int)'{', (int)'[', (int)'"', (int)'-', (int)'t', (int)'f', (int)'n' } : new[] { symbol };
            return map;
        }

        static int[] Expected(State state)
        {
            switch (state)
            {
                case State.Value: return new[] { ValueSymbol };
                case State.ValueOrArrayEnd: return new[] { ValueSymbol, (int)']' };
                case State.NameOrObjectEnd: return new[] { (int)'"', (int)'}' };
                case State.Name: return new[] { (int)'"' };
                case State.Colon: return new[] { (int)':' };
                case State.CommaOrObjectEnd: return new[] { (int)',', (int)'}' };
                case State.CommaOrArrayEnd: return new[] { (int)',', (int)']' };
                default: return new[] { EndOfInput };
            }
        }

        /// <summary>Moves to the next token; false at the end of the text (after one whole value, or at once for empty text).</summary>
        public bool Read()
        {
            Value = null;
            while (true)
            {
                int c = SkipWhitespace();
                if (c < 0)
                {
                    if (_state == State.End || !_started)
                    {
                        EndOfJson = true;
                        Token = JsonToken.None;
                        return false;
                    }
                    throw Fail("Unexpected end of JSON text");
                }
                _reader.Read();
                _started = true;
                switch (_state)
                {
                    case State.End:
                        // A second value after the first throws here; LitJson's reader starts
                        // reading the next value, so text such as {}{} gives two objects there.
                        throw Fail("Unexpected character after the JSON value: '" + (char)c + "'");
                    case State.Colon:
                        if (c != ':')
                            throw Fail("Expected ':' but found '" + (char)c + "'");
                        _state = State.Value;
                        continue;
                    case State.CommaOrObjectEnd:
                    case State.CommaOrArrayEnd:
                        bool inObject = _state == State.CommaOrObjectEnd;
                        if (c == ',')
                        {
                            _state = inObject ? State.Name : State.Value;
                            continue;
                        }
                        if (c == (inObject ? '}' : ']'))
                            return CloseContainer(inObject);
                        throw Fail("Expected ',' or '" + (inObject ? '}' : ']') + "' but found '" + (char)c + "'");
                    case State.NameOrObjectEnd:
                    case State.Name:
                        if (c == '}' && _state == State.NameOrObjectEnd)
                            return CloseContainer(true);
                        if (c != '"')
                            throw Fail("Expected a property name but found '" + (char)c + "'");
                        Value = ReadString();
                        Token = JsonToken.PropertyName;
                        _state = State.Colon;
                        return true;
                    default:
                        if (c == ']' && _state == State.ValueOrArrayEnd)
                            return CloseContainer(false);
                        return ReadValue(c);
                }
            }
        }

        bool ReadValue(int c)
        {
            switch (c)
            {
                case '{':
                    _containers.Push(true);
                    _state = State.NameOrObjectEnd;
                    Token = JsonToken.ObjectStart;
                    return true;
                case '[':
                    _containers.Push(false);
                    _state = State.ValueOrArrayEnd;
                    Token = JsonToken.ArrayStart;
                    return true;
                // Only a double quote opens a string; LitJson's reader also accepts single-quoted
                // strings by default, and those throw here as an unexpected character.
                case '"':
                    Value = ReadString();
                    Token = JsonToken.String;
                    break;
                case 't':
                    ReadWord("rue");
                    Value = true;
                    Token = JsonToken.Boolean;
                    break;
                case 'f':
                    ReadWord("alse");
                    Value = false;
                    Token = JsonToken.Boolean;
                    break;
                case 'n':
                    ReadWord("ull");
                    Token = JsonToken.Null;
                    break;
                default:
                    if (c != '-' && (c < '0' || c > '9'))
                        throw Fail("Unexpected character '" + (char)c + "'");
                    ReadNumber((char)c);
                    break;
            }
            AfterValue();
            return true;
        }

        bool CloseContainer(bool isObject)
        {
            _containers.Pop();
            Token = isObject ? JsonToken.ObjectEnd : JsonToken.ArrayEnd;
            AfterValue();
            return true;
        }

        void AfterValue()
        {
            if (_containers.Count == 0)
                _state = State.End;
            else
                _state = _containers.Peek() ? State.CommaOrObjectEnd : State.CommaOrArrayEnd;
        }

        int SkipWhitespace()
        {
            while (true)
            {
                int c = _reader.Peek();
                if (c == ' ' || c == '\t' || c == '\n' || c == '\r')
                    _reader.Read();
                else
                    return c;
            }
        }

        void ReadWord(string rest)
        {
            foreach (char expected in rest)
                if (_reader.Read() != expected)
                    throw Fail("Invalid literal");
        }

        void ReadNumber(char first)
        {
            _buffer.Length = 0;
            _buffer.Append(first);
            bool isDouble = false;
            while (true)
            {
                int c = _reader.Peek();
                // Leading zeros are not checked, so 007 reads as the Int 7; the LitJson lexer
                // rejects a digit after a leading 0.
                if (c >= '0' && c <= '9' || c == '-' || c == '+')
                    _buffer.Append((char)_reader.Read());
                else if (c == '.' || c == 'e' || c == 'E')
                {
                    isDouble = true;
                    _buffer.Append((char)_reader.Read());
                }
                else
                    break;
            }
            string text = _buffer.ToString();
            int i;
            long l;
            double d;
            if (!isDouble && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
            {
                Value = i;
                Token = JsonToken.Int;
            }
            else if (!isDouble && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
            {
                Value = l;
                Token = JsonToken.Long;
            }
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                Value = d;
                Token = JsonToken.Double;
            }
            else
                throw Fail("Invalid number '" + text + "'");
        }

        string ReadString()
        {
            _buffer.Length = 0;
            while (true)
            {
                int c = _reader.Read();
                if (c < 0)
                    throw Fail("Unterminated string");
                if (c == '"')
                    return _buffer.ToString();
                if (c != '\\')
                {
                    _buffer.Append((char)c);
                    continue;
                }
                c = _reader.Read();
                switch (c)
                {
                    case '"': case '\\': case '/': _buffer.Append((char)c); break;
                    case 'b': _buffer.Append('\b'); break;
                    case 'f': _buffer.Append('\f'); break;
                    case 'n': _buffer.Append('\n'); break;
                    case 'r': _buffer.Append('\r'); break;
                    case 't': _buffer.Append('\t'); break;
                    case 'u':
                        int code = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            int h = _reader.Read();
                            int digit = h >= '0' && h <= '9' ? h - '0' : h >= 'a' && h <= 'f' ? h - 'a' + 10 : h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1;
                            if (digit < 0)
                                throw Fail("Invalid \\u escape");
                            code = code * 16 + digit;
                        }
                        _buffer.Append((char)code);
                        break;
                    default:
                        throw Fail("Invalid escape in string");
                }
            }
        }

        JsonException Fail(string message)
        {
            _failed = true;
            _failedState = _state;
            return new JsonException(message);
        }
    }
}
