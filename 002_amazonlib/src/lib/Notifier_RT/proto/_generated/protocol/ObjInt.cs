/*
 * A Protocol Buffers message with one int32 field, number 1, stored as a varint. Reading works as
 * for the other single-value messages: until end of stream, or up to a byte limit from a varint
 * prefix or from the caller, skipping unknown fields. Writing emits the key and the value with no
 * length prefix. The sign of the value survives because both directions convert through 64 bits
 * without overflow checks.
 */
#pragma warning disable CS1591, CS0612, NU1608, CS3021
namespace Notifier.protocol
{

	public class ObjInt 
	{
		public int val { get; set; }
		public ObjInt() { }
		public ObjInt(int val) { this.val = val; }
		public static ObjInt Deserialize(global::System.IO.Stream stream) { ObjInt instance = new ObjInt(); Deserialize(stream, instance); return instance; }
		public static ObjInt DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			ObjInt instance = new ObjInt();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static ObjInt DeserializeLength(global::System.IO.Stream stream, int length)
		{
			ObjInt instance = new ObjInt();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static ObjInt Deserialize(byte[] buffer) { using (var ms = new global::System.IO.MemoryStream(buffer)) return Deserialize(ms); }
		public static ObjInt Deserialize(byte[] buffer, ObjInt instance) { using (var ms = new global::System.IO.MemoryStream(buffer)) return Deserialize(ms, instance); }
		/// <summary>
		/// Key 8 is field 1 as a varint. The value is read as 64 bits and cast to int, which in
		/// this unchecked block keeps the low 32 bits. The ten-byte form written for a negative
		/// number therefore comes back as the same value.
		/// </summary>
		public static ObjInt Deserialize(global::System.IO.Stream stream, ObjInt instance) { while(true){ int keyByte=stream.ReadByte(); if(keyByte == -1) break; unchecked{ switch(keyByte){
					case 8:
						instance.val = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break; } } } return instance;}
		public static ObjInt DeserializeLengthDelimited(global::System.IO.Stream stream, ObjInt instance)
		{
			// The prefix counts the bytes after itself, so the limit is that count added to the
			// position reached after reading it. For example, a prefix of 2 read at offset 0 gives
			// a limit of 3.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Ending the stream before the limit throws, unlike the unbounded Deserialize,
				// which simply stops at end of stream.
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				unchecked
				{
					switch (keyByte)
					{
						case 8:
							instance.val = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
					}
					global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
			}
			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static ObjInt DeserializeLength(global::System.IO.Stream stream, int length, ObjInt instance)
		{
			// The byte count comes from the caller, so no prefix is read here.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				unchecked
				{
					switch (keyByte)
					{
						case 8:
							instance.val = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
					}
					global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
			}
			// A varint that runs past the limit leaves Position beyond it and is rejected here.
			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, ObjInt instance)
		{
			stream.WriteByte(8);
			// Negative values are cast to ulong without overflow checks, which gives the ten-byte
			// varint that protobuf uses for negative int32. For example, -1 becomes
			// 0xFFFFFFFFFFFFFFFF and reads back as -1, while 5 serialises as 08 05.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, unchecked((ulong)instance.val));
		}

		public static byte[] SerializeToBytes(ObjInt instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
#pragma warning restore CS1591, CS0612, NU1608, CS3021
