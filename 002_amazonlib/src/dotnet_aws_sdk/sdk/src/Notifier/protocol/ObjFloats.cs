/*
 * Holds a list of floats as repeated protocol-buffers field 1 with fixed 32-bit encoding, plus
 * readers and writers for it. The three Deserialize variants share one loop and differ only in how
 * they find the end: end of stream, a varint length prefix, or a length given by the caller. Every
 * reader creates the list if it is null and then appends, so reading into an instance that already
 * has values extends its list. Serialize writes each element as its own key plus four bytes, with
 * no packing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class ObjFloats
	{

        /// <summary>
        /// Null and empty both serialize to zero bytes, and reading those bytes back yields an
        /// empty list, not null.
        /// </summary>
        public List<float> val { get; set; }

        
        public static ObjFloats Deserialize(Stream stream)
        {
		    var instance = new ObjFloats();
		    Deserialize(stream, instance);
		    return instance;
        }
        public static ObjFloats DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjFloats();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static ObjFloats DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjFloats();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static ObjFloats Deserialize(byte[] buffer)
        {
            var instance = new ObjFloats();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static ObjFloats Deserialize(byte[] buffer, ObjFloats instance)
        {
			using (var ms = new MemoryStream(buffer))
			    return Deserialize(ms, instance);
        }


        public static ObjFloats Deserialize(Stream stream, ObjFloats instance)
        {
		// The BinaryReader wraps the same stream that ReadByte uses, so ReadSingle takes the four
		// bytes immediately after the key byte. Those bytes are read as a little-endian IEEE
		// single.
		var br = new BinaryReader(stream);
            if(instance.val == null)
                instance.val = new List<float>();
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
					// 13 is field 1 with wire type 5 (fixed 32-bit). Each float costs five bytes,
					// so [1.5f, 2f] occupies ten.
					case 13:
						instance.val.Add(br.ReadSingle());
						continue;
				}
			}
			
			return instance;
        }
	

        public static ObjFloats DeserializeLengthDelimited(Stream stream, ObjFloats instance)
        {
        var br = new BinaryReader(stream);
            if(instance.val == null)
                instance.val = new List<float>();
			// The limit is the prefix value plus the position just after the prefix. A zero prefix
			// ends the loop at once and leaves an empty list.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Overshooting the limit can only happen if a skipped unknown field or a float ran
				// past the declared length, and it is reported as an error.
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
					case 13:
						instance.val.Add(br.ReadSingle());
						continue;
				}
			}
		
			
			return instance;
        }


        public static ObjFloats DeserializeLength(Stream stream, int length, ObjFloats instance)
        {
var br = new BinaryReader(stream);
            if(instance.val == null)
                instance.val = new List<float>();
			// The caller-supplied length replaces the prefix. A negative length makes the limit
			// fall behind the position, and the first check then throws.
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
					case 13:
						instance.val.Add(br.ReadSingle());
						continue;
				}
			}
		
			
			return instance;
        }

	
		/// <summary>
		/// For example, 1.0f is written as 0D 00 00 80 3F: the key, then the IEEE bits 0x3F800000
		/// in little-endian order.
		/// </summary>
		public static void Serialize(Stream stream, ObjFloats instance)
        {
		var bw = new BinaryWriter(stream);
            if(instance.val != null)
            {
                float valtemp;
                foreach (var val in instance.val)
                {
                    valtemp = val;
                    stream.WriteByte(13);
					bw.Write(valtemp);
                }
            }
		}
		/// <summary>
		/// Returns only the bytes Serialize wrote, so the array length is five times the element
		/// count.
		/// </summary>
		public static byte[] SerializeToBytes(ObjFloats instance)
        {
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}	
}
