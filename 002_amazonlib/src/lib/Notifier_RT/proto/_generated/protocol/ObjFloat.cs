/*
 * A Protocol Buffers message with one float field, number 1, stored as four fixed bytes. The three
 * readers share the same loop: the unbounded one stops at end of stream, and the two bounded ones
 * stop at a byte limit, taken from a varint prefix or from the caller. Unknown fields are skipped.
 * Serialize writes only the key and the value, without any length prefix, and SerializeToBytes
 * collects that output in memory.
 */
#pragma warning disable CS1591, CS0612, NU1608, CS3021
namespace Notifier.protocol
{

	public class ObjFloat 
	{
		public float val { get; set; }
		public static ObjFloat Deserialize(global::System.IO.Stream stream) { ObjFloat instance = new ObjFloat(); Deserialize(stream, instance); return instance; }
		public static ObjFloat DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			ObjFloat instance = new ObjFloat();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static ObjFloat DeserializeLength(global::System.IO.Stream stream, int length)
		{
			ObjFloat instance = new ObjFloat();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static ObjFloat Deserialize(byte[] buffer) { using (var ms = new global::System.IO.MemoryStream(buffer)) return Deserialize(ms); }
		public static ObjFloat Deserialize(byte[] buffer, ObjFloat instance) { using (var ms = new global::System.IO.MemoryStream(buffer)) return Deserialize(ms, instance); }
		/// <summary>
		/// Key 13 is field 1 with wire type 5 (1 &lt;&lt; 3 | 5), meaning four fixed bytes, which
		/// BinaryReader.ReadSingle reads as a little-endian float. Other keys are skipped, and
		/// field 0 is rejected as a corrupt stream.
		/// </summary>
		public static ObjFloat Deserialize(global::System.IO.Stream stream, ObjFloat instance) { System.IO.BinaryReader br = new global::System.IO.BinaryReader(stream); while(true){ int keyByte=stream.ReadByte(); if(keyByte == -1) break; unchecked{ switch(keyByte){
					case 13:
						instance.val = br.ReadSingle();
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break; } } } return instance;}
		public static ObjFloat DeserializeLengthDelimited(global::System.IO.Stream stream, ObjFloat instance)
		{
			System.IO.BinaryReader br = new global::System.IO.BinaryReader(stream);
			// The varint prefix gives the byte count after itself, and adding Position turns it
			// into an absolute end. A five-byte message 0D 00 00 80 3F therefore needs the prefix
			// 05.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				unchecked
				{
					switch (keyByte)
					{
						case 13:
							instance.val = br.ReadSingle();
							continue;
					}
					global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
			}
			// A value that runs past the limit leaves Position beyond it, which throws instead of
			// returning a half-bounded read.
			if(stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static ObjFloat DeserializeLength(global::System.IO.Stream stream, int length, ObjFloat instance)
		{
			System.IO.BinaryReader br = new global::System.IO.BinaryReader(stream);
			// The caller supplies the byte count here, so no prefix is read; a length of 0 returns
			// the instance unchanged.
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
						case 13:
							instance.val = br.ReadSingle();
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

		public static void Serialize(global::System.IO.Stream stream, ObjFloat instance)
		{
			System.IO.BinaryWriter bw = new global::System.IO.BinaryWriter(stream);
			// Writes key 13, then the float's four little-endian bytes through BinaryWriter, five
			// bytes in all. For example, 1.0f becomes 0D 00 00 80 3F.
			stream.WriteByte(13);
			bw.Write(instance.val);
		}

		public static byte[] SerializeToBytes(ObjFloat instance)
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
