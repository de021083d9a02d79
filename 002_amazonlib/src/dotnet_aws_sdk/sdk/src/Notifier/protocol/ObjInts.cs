/*
 * Holds a list of ints as repeated protocol-buffers field 1 encoded as varints, plus readers and
 * writers for it. The three Deserialize variants share one dispatch loop and stop at end of
 * stream, at a varint length prefix, or at a caller-given length. Readers create the list if it is
 * null and always append, so decoding into a filled instance adds to its contents. Serialize
 * writes one key byte and one varint per element, with no packing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class ObjInts
	{

        /// <summary>
        /// A null list and an empty list both serialize to nothing, and both read back as an empty
        /// list.
        /// </summary>
        public List<int> val { get; set; }

        
        public static ObjInts Deserialize(Stream stream)
        {
		    var instance = new ObjInts();
		    Deserialize(stream, instance);
		    return instance;
        }
        public static ObjInts DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjInts();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static ObjInts DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjInts();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static ObjInts Deserialize(byte[] buffer)
        {
            var instance = new ObjInts();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static ObjInts Deserialize(byte[] buffer, ObjInts instance)
        {
			using (var ms = new MemoryStream(buffer))
			    return Deserialize(ms, instance);
        }


        /// <summary>
        /// Stops only at end of stream, so everything after the current position is taken as this
        /// message.
        /// </summary>
        public static ObjInts Deserialize(Stream stream, ObjInts instance)
        {
            if(instance.val == null)
                instance.val = new List<int>();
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
					// 8 is field 1 with wire type 0 (varint). The 64-bit value is cut to its low
					// 32 bits, so values written from a negative int come back unchanged.
					case 8:
						instance.val.Add((int)ProtocolParser.ReadUInt64(stream));
						continue;
				}
			}
			
			return instance;
        }
	

        public static ObjInts DeserializeLengthDelimited(Stream stream, ObjInts instance)
        {
            if(instance.val == null)
                instance.val = new List<int>();
			// Fields are read until the position reaches the prefix value plus the position after
			// the prefix. Landing past that point throws.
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
						instance.val.Add((int)ProtocolParser.ReadUInt64(stream));
						continue;
				}
			}
		
			
			return instance;
        }


        public static ObjInts DeserializeLength(Stream stream, int length, ObjInts instance)
        {
            if(instance.val == null)
                instance.val = new List<int>();
			// Same bounds logic as the prefixed reader, but the length comes from the caller and
			// no prefix bytes are consumed.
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
						instance.val.Add((int)ProtocolParser.ReadUInt64(stream));
						continue;
				}
			}
		
			
			return instance;
        }

	
		/// <summary>
		/// Each int is widened to ulong with sign extension. So 300 is written as 08 AC 02, while
		/// -1 becomes 0xFFFFFFFFFFFFFFFF and takes a 10-byte varint after the key.
		/// </summary>
		public static void Serialize(Stream stream, ObjInts instance)
        {
            if(instance.val != null)
            {
                foreach (var val in instance.val)
                {
                    stream.WriteByte(8);
					ProtocolParser.WriteUInt64(stream, (ulong)val);
                }
            }
		}
		/// <summary>
		/// Gives exactly the serialized bytes. An empty or null list yields a zero-length array.
		/// </summary>
		public static byte[] SerializeToBytes(ObjInts instance)
        {
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}	
}
