/*
 * A Protocol Buffers message with one bool field, number 1, read and written through the
 * SilentOrbit ProtocolParser helpers. Deserialize reads until the stream ends.
 * DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength takes the
 * count from the caller. Both bounded forms stop at that count, so a message inside a larger
 * stream is read without taking the bytes that follow.
 */
#pragma warning disable CS1591, CS0612, NU1608, CS3021
namespace Notifier.protocol
{

	public class ObjBool 
	{
		public bool val { get; set; }
		public static ObjBool Deserialize(global::System.IO.Stream stream) { ObjBool instance = new ObjBool(); Deserialize(stream, instance); return instance; }
		public static ObjBool DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			ObjBool instance = new ObjBool();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static ObjBool DeserializeLength(global::System.IO.Stream stream, int length)
		{
			ObjBool instance = new ObjBool();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static ObjBool Deserialize(byte[] buffer) { using (var ms = new global::System.IO.MemoryStream(buffer)) return Deserialize(ms); }
		public static ObjBool Deserialize(byte[] buffer, ObjBool instance) { using (var ms = new global::System.IO.MemoryStream(buffer)) return Deserialize(ms, instance); }
		/// <summary>
		/// Key byte 8 is field 1 with wire type 0 (1 &lt;&lt; 3 | 0), a varint, so the value is
		/// read with ReadBool. Any other key is decoded in full and its value skipped, so unknown
		/// fields are ignored. Field number 0 is never valid in protobuf, which is why it means the
		/// stream is corrupt.
		/// </summary>
		public static ObjBool Deserialize(global::System.IO.Stream stream, ObjBool instance) { while(true){ int keyByte=stream.ReadByte(); if(keyByte == -1) break; unchecked{ switch(keyByte){
					case 8:
						instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break; } } } return instance;}
		public static ObjBool DeserializeLengthDelimited(global::System.IO.Stream stream, ObjBool instance)
		{
			// The prefix counts the bytes after itself, so adding the position after reading it
			// gives the absolute end. For example, a prefix of 2 read at offset 0 leaves Position
			// at 1 and the limit at 3.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit throws here, whereas the unbounded
				// Deserialize treats end of stream as the end of the message.
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				unchecked
				{
					switch (keyByte)
					{
						case 8:
							instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
					}
					global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
			}
			// A field that runs past the limit leaves Position beyond it, and this case is
			// rejected instead of returned.
			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static ObjBool DeserializeLength(global::System.IO.Stream stream, int length, ObjBool instance)
		{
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
							instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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

		public static void Serialize(global::System.IO.Stream stream, ObjBool instance)
		{
			// The field is always written, even when val is false. True gives the two bytes 08 01
			// and false gives 08 00. No length prefix is written, so readers must use Deserialize,
			// or DeserializeLength with the byte count.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.val);
		}

		public static byte[] SerializeToBytes(ObjBool instance)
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
