// Replacement for the SilentOrbit.ProtocolBuffers runtime, written from its callers in 002_amazonlib (the generated
// message classes in Notifier.protocol, DorviLin and the service messages). It reads and writes the standard
// protocol buffers wire format: base-128 varints, keys (field << 3 | wire type), length-delimited bytes and strings.
using System;
using System.IO;
using System.Text;

namespace SilentOrbit.ProtocolBuffers
{
    /// <summary>The wire type, the low three bits of a key.</summary>
    public enum Wire
    {
        Varint = 0,
        Fixed64 = 1,
        LengthDelimited = 2,
        Start = 3,
        End = 4,
        Fixed32 = 5,
    }

    /// <summary>A field key: field number and wire type.</summary>
    public class Key
    {
        public uint Field { get; set; }
        public Wire WireType { get; set; }

        public Key(uint field, Wire wireType)
        {
            Field = field;
            WireType = wireType;
        }

        public override string ToString()
        {
            return "[Key: " + Field + ", " + WireType + "]";
        }
    }

    public static class ProtocolParser
    {
        /// <summary>Reads the rest of a key whose first byte the caller has already read.</summary>
        public static Key ReadKey(byte firstByte, Stream stream)
        {
            uint value = firstByte < 0x80 ? firstByte : (uint)(firstByte & 0x7F) | (ReadUInt32(stream) << 7);
            return new Key(value >> 3, (Wire)(value & 7));
        }

        public static Key ReadKey(Stream stream)
        {
            uint value = ReadUInt32(stream);
            return new Key(value >> 3, (Wire)(value & 7));
        }

        public static void WriteKey(Stream stream, Key key)
        {
            WriteUInt32(stream, (key.Field << 3) | (uint)key.WireType);
        }

        /// <summary>Skips the value of a field that the reader does not know.</summary>
        public static void SkipKey(Stream stream, Key key)
        {
            switch (key.WireType)
            {
                case Wire.Varint:
                    ReadUInt64(stream);
                    return;
                case Wire.Fixed64:
                    Skip(stream, 8);
                    return;
                case Wire.Fixed32:
                    Skip(stream, 4);
                    return;
                case Wire.LengthDelimited:
                    Skip(stream, ReadUInt32(stream));
                    return;
                case Wire.Start:
                    while (true)
                    {
                        int b = stream.ReadByte();
                        if (b < 0)
                            throw new EndOfStreamException();
                        Key inner = ReadKey((byte)b, stream);
                        if (inner.WireType == Wire.End)
                            return;
                        SkipKey(stream, inner);
                    }
                default:
                    throw new ProtocolBufferException("Unknown wire type: " + key.WireType);
            }
        }

        static void Skip(Stream stream, long count)
        {
            if (stream.CanSeek)
            {
                if (stream.Position + count > stream.Length)
                    throw new EndOfStreamException();
                stream.Seek(count, SeekOrigin.Current);
                return;
            }
            var buffer = new byte[Math.Min(count, 4096)];
            while (count > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
                if (read <= 0)
                    throw new EndOfStreamException();
                count -= read;
            }
        }

        public static ulong ReadUInt64(Stream stream)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                int b = stream.ReadByte();
                // A short stream ends in EndOfStreamException here, where SilentOrbit's parser
                // throws a plain IOException; EndOfStreamException derives from IOException, so
                // handlers that catch IOException still see it.
                if (b < 0)
                    throw new EndOfStreamException();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
            throw new ProtocolBufferException("Varint longer than 10 bytes");
        }

        public static void WriteUInt64(Stream stream, ulong value)
        {
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        /// <summary>Reads a varint as 32 bits; a longer (sign-extended) varint keeps its low 32 bits.</summary>
        public static uint ReadUInt32(Stream stream)
        {
            // SilentOrbit's own ReadUInt32 reads at most five bytes and throws
            // ProtocolBufferException for a varint wider than 32 bits, while this one accepts up
            // to ten bytes.
            return unchecked((uint)ReadUInt64(stream));
        }

        public static void WriteUInt32(Stream stream, uint value)
        {
            WriteUInt64(stream, value);
        }

        public static bool ReadBool(Stream stream)
        {
            // Any nonzero varint reads as true here; SilentOrbit's ReadBool reads a single byte
            // and throws ProtocolBufferException for anything other than 0 or 1.
            return ReadUInt64(stream) != 0;
        }

        public static void WriteBool(Stream stream, bool value)
        {
            stream.WriteByte(value ? (byte)1 : (byte)0);
        }

        /// <summary>Reads a length prefix and that many bytes.</summary>
        public static byte[] ReadBytes(Stream stream)
        {
            uint length = ReadUInt32(stream);
            if (stream.CanSeek && length > stream.Length - stream.Position)
                throw new EndOfStreamException("Length " + length + " runs past the end of the stream");
            var buffer = new byte[length];
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                    throw new EndOfStreamException("Expected " + length + " bytes, got " + offset);
                offset += read;
            }
            return buffer;
        }

        public static void WriteBytes(Stream stream, byte[] value)
        {
            WriteUInt32(stream, (uint)value.Length);
            stream.Write(value, 0, value.Length);
        }

        public static string ReadString(Stream stream)
        {
            return Encoding.UTF8.GetString(ReadBytes(stream));
        }

        public static void WriteString(Stream stream, string value)
        {
            WriteBytes(stream, Encoding.UTF8.GetBytes(value));
        }
    }

    public class ProtocolBufferException : Exception
    {
        public ProtocolBufferException(string message) : base(message)
        {
        }
    }
}
