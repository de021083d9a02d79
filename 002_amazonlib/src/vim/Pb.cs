/*
 * Writes protobuf fields by hand through SilentOrbit's ProtocolParser and reads a message back by
 * handing each field to a caller's callback. The writers skip default values (zero numbers, false,
 * null), so a reader must start each record with the values it wants for absent fields. Nested
 * messages are first written whole into a MemoryStream by ToBytes and then stored as
 * length-delimited bytes. Read walks the keys of one message and skips any field the callback does
 * not claim.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>Writing and reading protobuf fields for the vim records kept as bytes (locations, definitions, messages).</summary>
	internal static class Pb
	{
		public static void Varint(Stream s, uint field, ulong value)
		{
			// Writes even a zero, unlike Long; callers use it where every entry of a repeated
			// field must appear.
			ProtocolParser.WriteKey(s, new Key(field, Wire.Varint));
			ProtocolParser.WriteUInt64(s, value);
		}

		public static void Long(Stream s, uint field, long value)
		{
			// Zero is left out. A negative value goes as its 64-bit two's complement and ReadLong
			// casts it back: -5 is written as 18446744073709551611 and read as -5.
			if (value != 0) Varint(s, field, (ulong)value);
		}

		public static void Bool(Stream s, uint field, bool value)
		{
			if (value) Varint(s, field, 1);
		}

		public static void Double(Stream s, uint field, double value)
		{
			if (value == 0) return;
			// Zero is left out; otherwise the fixed64 key and BitConverter's 8 bytes, which
			// ReadDouble decodes the same way.
			ProtocolParser.WriteKey(s, new Key(field, Wire.Fixed64));
			var b = BitConverter.GetBytes(value);
			s.Write(b, 0, 8);
		}

		public static void Bytes(Stream s, uint field, byte[] value)
		{
			if (value == null) return;
			ProtocolParser.WriteKey(s, new Key(field, Wire.LengthDelimited));
			ProtocolParser.WriteBytes(s, value);
		}

		public static void String(Stream s, uint field, string value)
		{
			if (value != null) Bytes(s, field, System.Text.Encoding.UTF8.GetBytes(value));
		}

		public static void Strings(Stream s, uint field, List<string> values)
		{
			// A null entry is written as an empty string, so each entry keeps its place in the
			// repeated field.
			if (values != null)
				foreach (var v in values) Bytes(s, field, System.Text.Encoding.UTF8.GetBytes(v ?? string.Empty));
		}

		public static void Message<T>(Stream s, uint field, T value, Action<Stream, T> write) where T : class
		{
			// A null message is left out, while a non-null message with no fields set is still
			// written, as zero bytes.
			if (value != null) Bytes(s, field, ToBytes(value, write));
		}

		public static void Messages<T>(Stream s, uint field, List<T> values, Action<Stream, T> write) where T : class
		{
			if (values != null)
				foreach (var v in values) Bytes(s, field, ToBytes(v, write));
		}

		public static byte[] ToBytes<T>(T value, Action<Stream, T> write)
		{
			// The whole message is buffered because its length prefix has to be written before its
			// bytes.
			using (var ms = new MemoryStream())
			{
				write(ms, value);
				return ms.ToArray();
			}
		}

		/// <summary>Reads the fields of a message; read(field, wire, stream) takes a field and says whether it knew it.</summary>
		public static void Read(byte[] buffer, Func<uint, Wire, Stream, bool> read)
		{
			// A null buffer is read as empty, so read is never called.
			using (var ms = new MemoryStream(buffer ?? new byte[0]))
			{
				while (ms.Position < ms.Length)
				{
					Key key = ProtocolParser.ReadKey(ms);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					if (!read(key.Field, key.WireType, ms))
						ProtocolParser.SkipKey(ms, key);
				}
			}
		}

		/// <summary>Reads the fields of a message into x, read(x, field, stream) as above; answers x.</summary>
		public static T Read<T>(byte[] buffer, T x, Func<T, uint, Stream, bool> read)
		{
			// The wire type is dropped, so the callback must know each field's type itself.
			Read(buffer, (f, w, s) => read(x, f, s));
			return x;
		}

		public static long ReadLong(Stream s) { return (long)ProtocolParser.ReadUInt64(s); }
		/// <summary>
		/// Keeps the low 32 bits, so an int written negative through Long reads back as the same
		/// negative int.
		/// </summary>
		public static int ReadInt(Stream s) { return (int)(long)ProtocolParser.ReadUInt64(s); }
		public static bool ReadBool(Stream s) { return ProtocolParser.ReadUInt64(s) != 0; }
		public static string ReadString(Stream s) { return ProtocolParser.ReadString(s); }
		public static byte[] ReadBytes(Stream s) { return ProtocolParser.ReadBytes(s); }

		public static double ReadDouble(Stream s)
		{
			var b = new byte[8];
			// A stream that ends before 8 bytes throws instead of returning a partly read value.
			if (s.Read(b, 0, 8) != 8) throw new EndOfStreamException();
			return BitConverter.ToDouble(b, 0);
		}
	}
}
