/*
 * Pairs an int key with an Obj value, encoded as protocol-buffers field 1 (varint) and field 2
 * (nested length-delimited Obj). ObjItemList stores these pairs and reads each one through
 * DeserializeLengthDelimited. Each item's Obj can itself hold another ObjItemList, so reading and
 * writing recurse through Obj. The three readers share one dispatch loop and differ only in how
 * the end is found. Serialize always writes the key but omits a null value.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class ObjItem
	{

		/// <summary>
		/// Always serialized, even when zero, so a decoded item missing field 1 and one with key 0
		/// look the same.
		/// </summary>
		public int key { get; set; }

		/// <summary>
		/// May be null. Serialize then writes only the key, and reading leaves it null.
		/// </summary>
		public Obj obj { get; set; }

		public ObjItem()
		{
		}	
		/// <summary>
		/// Stores the given Obj reference as is; the Obj is not copied.
		/// </summary>
		public ObjItem(int key, Obj obj) {
            this.key = key;
            this.obj = obj;
		}

        public static ObjItem Deserialize(Stream stream)
        {
		    var instance = new ObjItem();
		    Deserialize(stream, instance);
		    return instance;
        }
        public static ObjItem DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjItem();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static ObjItem DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjItem();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static ObjItem Deserialize(byte[] buffer)
        {
            var instance = new ObjItem();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static ObjItem Deserialize(byte[] buffer, ObjItem instance)
        {
			using (var ms = new MemoryStream(buffer))
			    return Deserialize(ms, instance);
        }


        /// <summary>
        /// Reads until end of stream. When an item is nested, ObjItemList calls the
        /// length-delimited reader instead.
        /// </summary>
        public static ObjItem Deserialize(Stream stream, ObjItem instance)
        {
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					// 8 is field 1 as a varint. Negative keys are written sign-extended to 64
					// bits, so truncating back to int restores them.
					case 8:
					instance.key = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
					// 18 is field 2 with wire type 2. A repeated field 2 merges into the existing
					// Obj rather than replacing it.
					case 18:
					if (instance.obj == null)
					    instance.obj = Obj.DeserializeLengthDelimited(stream);
					else
						Obj.DeserializeLengthDelimited(stream, instance.obj);
                    continue;
				}
			}
			
			return instance;
        }
	

        public static ObjItem DeserializeLengthDelimited(Stream stream, ObjItem instance)
        {
			// The nested Obj read inside this loop consumes its own prefix and body, so the
			// position should land on this item's limit exactly. Anything else means the lengths
			// disagree.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 8:
					instance.key = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
					case 18:
					if (instance.obj == null)
					    instance.obj = Obj.DeserializeLengthDelimited(stream);
					else
						Obj.DeserializeLengthDelimited(stream, instance.obj);
                    continue;
				}
			}
		
			
			return instance;
        }


        public static ObjItem DeserializeLength(Stream stream, int length, ObjItem instance)
        {
			// Same loop with a caller-supplied length and no prefix to read.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 8:
					instance.key = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
					case 18:
					if (instance.obj == null)
					    instance.obj = Obj.DeserializeLengthDelimited(stream);
					else
						Obj.DeserializeLengthDelimited(stream, instance.obj);
                    continue;
				}
			}
		
			
			return instance;
        }

	
		/// <summary>
		/// For example, new ObjItem(1, new Obj("hi")) is written as 08 01 12 04 12 02 68 69: the
		/// key, then field 2 with a 4-byte Obj body.
		/// </summary>
		public static void Serialize(Stream stream, ObjItem instance)
		{
            stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.key);
		if (instance.obj != null)
		{
			stream.WriteByte(18);
			// The Obj is written to a scratch stream first so its byte count can be sent before
			// the body. Only Length bytes of GetBuffer are copied.
			using (var ms = new MemoryStream())
			{
				Obj.Serialize(ms, instance.obj);
				uint objKey = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, objKey);
				stream.Write(ms.GetBuffer(), 0, (int)objKey);
			}
		}
		}
		/// <summary>
		/// The result has no length prefix; ObjItemList adds one when it nests items.
		/// </summary>
		public static byte[] SerializeToBytes(ObjItem instance)
        {
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}	
}
