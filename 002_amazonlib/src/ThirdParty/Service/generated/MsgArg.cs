/*
 * Reads and writes the MsgArg protobuf message, whose fields each hold an argument in one form:
 * nested messages for int, bool, float, UInt64 and string lists, plus a raw string and a byte
 * array. Every Deserialize overload creates or takes an instance and runs the same key-byte loop.
 * The overloads differ only in where reading stops: end of stream, a varint length prefix, or a
 * length given by the caller. Nested messages go through their own DeserializeLengthDelimited and
 * Serialize methods. Serialize writes each non-null field in ascending field order and then calls
 * SerializeBelbevikProjectRev, so every field that was set is written, not just one.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public partial class MsgArg
	{
		/// <summary>
		/// Null means the field is absent: Serialize skips null members, and Deserialize leaves
		/// them null unless their key appears in the input.
		/// </summary>
		public MsgArgInt asInt { get; set; }
		
		public string asString { get; set; }
		
		public MsgArgBool asBool { get; set; }
		
		public MsgArgFloat asFloat { get; set; }
		
		public MsgArgUInt64 asUInt64 { get; set; }
		
		public MsgStrings asStrings { get; set; }
		
		public byte[] asBinary { get; set; }
		
		/// <summary>
		/// Consumes the stream up to its end, so the stream must hold exactly one MsgArg with no
		/// length prefix; use DeserializeLengthDelimited when more data follows the message.
		/// </summary>
		public static MsgArg Deserialize(Stream stream)
		{
			MsgArg instance = new MsgArg();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint byte count before the message body, which is the form MsgArgs.Serialize
		/// writes for each list item.
		/// </summary>
		public static MsgArg DeserializeLengthDelimited(Stream stream)
		{
			MsgArg instance = new MsgArg();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// For callers that already know the body size; no prefix is read.
		/// </summary>
		public static MsgArg DeserializeLength(Stream stream, int length)
		{
			MsgArg instance = new MsgArg();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MsgArg Deserialize(byte[] buffer)
		{
			MsgArg instance = new MsgArg();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fields are merged into the given instance: nested messages already present are updated
		/// in place, and string and byte fields are overwritten.
		/// </summary>
		public static MsgArg Deserialize(byte[] buffer, MsgArg instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Runs until ReadByte reports end of stream; there is no length bound, so all remaining
		/// bytes are parsed as fields of this one message.
		/// </summary>
		public static MsgArg Deserialize(Stream stream, MsgArg instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Each case is a single-byte protobuf key, (field number << 3) | wire type. Every
				// known field here uses wire type 2 (length-delimited): for example 10 = (1 << 3)
				// | 2 is field 1, and 58 = (7 << 3) | 2 is field 7.
				switch (keyByte)
				{
					case 10:
						// A repeated key merges into the existing nested message instead of
						// replacing it. The string and bytes fields below are simply overwritten,
						// so their last occurrence wins.
						if(instance.asInt == null)
							instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
						else
							MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
						continue;
					case 18:
						instance.asString = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.asBool == null)
							instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
						else
							MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
						continue;
					case 34:
						if(instance.asFloat == null)
							instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
						else
							MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
						continue;
					case 42:
						if(instance.asUInt64 == null)
							instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
						else
							MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
						continue;
					case 50:
						if(instance.asStrings == null)
							instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
						else
							MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
						continue;
					case 58:
						instance.asBinary = ProtocolParser.ReadBytes(stream);
						continue;
					case BelbevikProjectRevKey:
						instance.asBelbevikProjectRev = MsgBelbevikProjectRev.DeserializeLengthDelimited(stream);
						continue;
					default:
						// ReadKey decodes the full key starting from the byte already read, and
						// SkipKey moves past the value according to its wire type, so fields this
						// class does not know are skipped rather than failing.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						// Field number 0 is not valid in protobuf, so it is treated as a sign of
						// misaligned or corrupt input.
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			
			return instance;
		}
		
		public static MsgArg DeserializeLengthDelimited(Stream stream, MsgArg instance)
		{
			// The limit is absolute: the prefix gives the body length, and adding the position
			// after the prefix gives the end offset. For example, a prefix of 5 read when Position
			// becomes 4 gives a limit of 9. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Within a bounded body, running out of bytes before the limit is an error, not a
				// normal end.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.asInt == null)
							instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
						else
							MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
						continue;
					case 18:
						instance.asString = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.asBool == null)
							instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
						else
							MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
						continue;
					case 34:
						if(instance.asFloat == null)
							instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
						else
							MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
						continue;
					case 42:
						if(instance.asUInt64 == null)
							instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
						else
							MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
						continue;
					case 50:
						if(instance.asStrings == null)
							instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
						else
							MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
						continue;
					case 58:
						instance.asBinary = ProtocolParser.ReadBytes(stream);
						continue;
					case BelbevikProjectRevKey:
						instance.asBelbevikProjectRev = MsgBelbevikProjectRev.DeserializeLengthDelimited(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			// The loop stops once Position reaches or passes the limit. Landing past it means the
			// last field ran beyond the declared body length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static MsgArg DeserializeLength(Stream stream, int length, MsgArg instance)
		{
			// Works like the prefixed form, but the end offset comes from the length argument. A
			// length of 0 reads nothing and returns the instance unchanged.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.asInt == null)
							instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
						else
							MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
						continue;
					case 18:
						instance.asString = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.asBool == null)
							instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
						else
							MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
						continue;
					case 34:
						if(instance.asFloat == null)
							instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
						else
							MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
						continue;
					case 42:
						if(instance.asUInt64 == null)
							instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
						else
							MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
						continue;
					case 50:
						if(instance.asStrings == null)
							instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
						else
							MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
						continue;
					case 58:
						instance.asBinary = ProtocolParser.ReadBytes(stream);
						continue;
					case BelbevikProjectRevKey:
						instance.asBelbevikProjectRev = MsgBelbevikProjectRev.DeserializeLengthDelimited(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static void Serialize(Stream stream, MsgArg instance)
		{
			// Nested messages are serialized first into a scratch MemoryStream, because their byte
			// length must be written as a varint before the body.
			if (instance.asInt != null)
			{
				stream.WriteByte(10);
				using (var msLength = new MemoryStream())
				{
					MsgArgInt.Serialize(msLength, instance.asInt);
					uint length = (uint)msLength.Length;
					ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer returns the whole internal buffer, which may be longer than the
					// data, so only the first length bytes are copied.
					stream.Write(msLength.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asString != null)
			{
				stream.WriteByte(18);
				// The string is written as UTF-8 bytes behind a length prefix under key 18 (field
				// 2), matching ReadString on the read side.
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.asString));
			}
			if (instance.asBool != null)
			{
				stream.WriteByte(26);
				using (var msLength = new MemoryStream())
				{
					MsgArgBool.Serialize(msLength, instance.asBool);
					uint length = (uint)msLength.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(msLength.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asFloat != null)
			{
				stream.WriteByte(34);
				using (var msLength = new MemoryStream())
				{
					MsgArgFloat.Serialize(msLength, instance.asFloat);
					uint length = (uint)msLength.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(msLength.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asUInt64 != null)
			{
				stream.WriteByte(42);
				using (var msLength = new MemoryStream())
				{
					MsgArgUInt64.Serialize(msLength, instance.asUInt64);
					uint length = (uint)msLength.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(msLength.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asStrings != null)
			{
				stream.WriteByte(50);
				using (var msLength = new MemoryStream())
				{
					MsgStrings.Serialize(msLength, instance.asStrings);
					uint length = (uint)msLength.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(msLength.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asBinary != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, instance.asBinary);
			}
			// This call comes after all other fields, so whatever it writes ends up last in the
			// output.
			SerializeBelbevikProjectRev(stream, instance);
		}
		
		/// <summary>
		/// ToArray returns a copy trimmed to the written length, unlike GetBuffer.
		/// </summary>
		public static byte[] SerializeToBytes(MsgArg instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
