/*
 * Wraps a single unsigned 64-bit value as a protobuf message with one varint field, number 1. The
 * Deserialize overloads share one key loop and differ only in how the end is found: end of stream,
 * a varint length prefix, or a given length. MsgArg holds this type in its asUInt64 field and
 * reads it through DeserializeLengthDelimited. Unknown keys are skipped by wire type, and a field
 * number of 0 is rejected as corrupt input.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class MsgArgUInt64
	{
		public UInt64 val { get; set; }
		
		public static MsgArgUInt64 Deserialize(Stream stream)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MsgArgUInt64 DeserializeLengthDelimited(Stream stream)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MsgArgUInt64 DeserializeLength(Stream stream, int length)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MsgArgUInt64 Deserialize(byte[] buffer)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static MsgArgUInt64 Deserialize(byte[] buffer, MsgArgUInt64 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static MsgArgUInt64 Deserialize(Stream stream, MsgArgUInt64 instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// Key 8 is (1 << 3) | 0, meaning field 1 with wire type 0 (varint). If the key
					// repeats, the last value wins.
					case 8:
						instance.val = ProtocolParser.ReadUInt64(stream);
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
			
			
			return instance;
		}
		
		public static MsgArgUInt64 DeserializeLengthDelimited(Stream stream, MsgArgUInt64 instance)
		{
			// The body ends at the offset just after the prefix plus the prefix's value, so the
			// stream must support Position for this bound to work.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.val = ProtocolParser.ReadUInt64(stream);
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
			
			// Catches a varint that ran past the declared body length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static MsgArgUInt64 DeserializeLength(Stream stream, int length, MsgArgUInt64 instance)
		{
			// The caller's length replaces the prefix. Passing 0 leaves val untouched at whatever
			// it held before.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.val = ProtocolParser.ReadUInt64(stream);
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
		
		public static void Serialize(Stream stream, MsgArgUInt64 instance)
		{
			// val is written even when it is 0, so the output is never empty: val = 0 gives the
			// two bytes 08 00, and val = 300 gives 08 AC 02.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, instance.val);
		}
		
		public static byte[] SerializeToBytes(MsgArgUInt64 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
