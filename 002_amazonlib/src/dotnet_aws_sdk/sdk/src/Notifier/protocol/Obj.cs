/*
 * Defines a value that can hold any of six payloads (int, string, item list, bool, raw bytes,
 * float) and converts it to and from the protocol-buffers wire format. Each payload is an optional
 * field numbered 1 to 6, and a null property means the field is absent. Reading is one
 * key-dispatch loop in three variants that differ only in where they stop: at end of stream, at a
 * varint length prefix read from the stream, or at a length the caller passes in. Writing emits
 * every non-null field in field-number order, buffering nested messages so their length prefix can
 * be written first. Nested ObjItemList entries contain Obj again, so an Obj tree is read and
 * written recursively.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class Obj
	{

		/// <summary>
		/// Field 1 is sent as a nested length-delimited message. The value constructors set only
		/// one property each, but a caller can set several, and Serialize then writes all of them.
		/// </summary>
		public ObjInt asInt { get; set; }

		public string asString { get; set; }

		public ObjItemList asItemList { get; set; }

		public ObjBool asBool { get; set; }

		/// <summary>
		/// Field 5 is written with a length prefix. An empty array is still written, as the two
		/// bytes 42, 0, and reads back as an empty array rather than null.
		/// </summary>
		public byte[] asBytes { get; set; }

		public ObjFloat asFloat { get; set; }
		public Obj()
		{
		}	
		/// <summary>
		/// Each value constructor fills exactly one property and leaves the other five null, so the
		/// serialized form carries a single field. For example, new Obj(7) writes only field 1.
		/// </summary>
		public Obj(int val) {
            this.asInt = new ObjInt(val);
		}
		public Obj(string val) {
			this.asString = val;
		}
		public Obj(bool val) {
            this.asBool = new ObjBool();
            this.asBool.val = val;
		}
		public Obj(byte[] val) {
            this.asBytes = val;
		}
		public Obj(float val) {
            this.asFloat = new ObjFloat();
            this.asFloat.val = val;
		}

        /// <summary>
        /// Reads fields until the stream returns end of data. The whole rest of the stream is
        /// treated as one Obj, so it must not be used on a stream that holds more data after this
        /// message.
        /// </summary>
        public static Obj Deserialize(Stream stream)
        {
		    var instance = new Obj();
		    Deserialize(stream, instance);
		    return instance;
        }
        /// <summary>
        /// Expects a varint byte count before the fields, which is the form Serialize uses when it
        /// nests an Obj inside another message.
        /// </summary>
        public static Obj DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Obj();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static Obj DeserializeLength(Stream stream, int length)
        {
            var instance = new Obj();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static Obj Deserialize(byte[] buffer)
        {
            var instance = new Obj();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Reads into an existing instance, so fields not present in the buffer keep their current
        /// values.
        /// </summary>
        public static Obj Deserialize(byte[] buffer, Obj instance)
        {
			using (var ms = new MemoryStream(buffer))
			    return Deserialize(ms, instance);
        }


        /// <summary>
        /// The key byte is (field number &lt;&lt; 3) | wire type. Thus 10, 18, 26, 34, 42 and 50
        /// are fields 1 to 6 with wire type 2 (length-delimited). Any other byte, including the
        /// first byte of a multi-byte key, falls to the default branch.
        /// </summary>
        public static Obj Deserialize(Stream stream, Obj instance)
        {
			while (true)
			{
				// Here end of stream is the normal way to finish, unlike in the length-bound
				// readers below.
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
						// Unknown fields are parsed and skipped, so newer senders can add fields
						// without breaking this reader. Field 0 is never valid in protocol
						// buffers, so it signals a corrupt or misaligned stream.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
					// If the nested object already exists it is merged into rather than replaced,
					// so a repeated field 1 accumulates into one ObjInt.
					if (instance.asInt == null)
					    instance.asInt = ObjInt.DeserializeLengthDelimited(stream);
					else
						ObjInt.DeserializeLengthDelimited(stream, instance.asInt);
                    continue;
					case 18:
                    // Strings and byte arrays are replaced outright, so when a field repeats the
                    // last value wins.
                    instance.asString = ProtocolParser.ReadString(stream);
                    continue;
					case 26:
					if (instance.asItemList == null)
					    instance.asItemList = ObjItemList.DeserializeLengthDelimited(stream);
					else
						ObjItemList.DeserializeLengthDelimited(stream, instance.asItemList);
                    continue;
					case 34:
					if (instance.asBool == null)
					    instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
					else
						ObjBool.DeserializeLengthDelimited(stream, instance.asBool);
                    continue;
					case 42:
                    instance.asBytes = ProtocolParser.ReadBytes(stream);
                    continue;
					case 50:
					if (instance.asFloat == null)
					    instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
					else
						ObjFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                    continue;
				}
			}
			
			return instance;
        }
	

        public static Obj DeserializeLengthDelimited(Stream stream, Obj instance)
        {
			// The limit is absolute: the prefix value is added to the position after the prefix is
			// read. For example, a prefix byte 5 read at position 0 leaves the position at 1, so
			// the fields run up to position 6.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Ending exactly on the limit is success. Going past it means a nested read
				// consumed bytes that belonged to the next message, so reading stops with an error
				// instead of continuing misaligned.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				
				int keyByte = stream.ReadByte();
				// Running out of data before the limit means the message was cut short, so this
				// throws instead of returning a partly filled object.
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
					case 10:
					if (instance.asInt == null)
					    instance.asInt = ObjInt.DeserializeLengthDelimited(stream);
					else
						ObjInt.DeserializeLengthDelimited(stream, instance.asInt);
                    continue;
					case 18:
                    instance.asString = ProtocolParser.ReadString(stream);
                    continue;
					case 26:
					if (instance.asItemList == null)
					    instance.asItemList = ObjItemList.DeserializeLengthDelimited(stream);
					else
						ObjItemList.DeserializeLengthDelimited(stream, instance.asItemList);
                    continue;
					case 34:
					if (instance.asBool == null)
					    instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
					else
						ObjBool.DeserializeLengthDelimited(stream, instance.asBool);
                    continue;
					case 42:
                    instance.asBytes = ProtocolParser.ReadBytes(stream);
                    continue;
					case 50:
					if (instance.asFloat == null)
					    instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
					else
						ObjFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                    continue;
				}
			}
		
			
			return instance;
        }


        public static Obj DeserializeLength(Stream stream, int length, Obj instance)
        {
			// Same loop as DeserializeLengthDelimited, but the byte count comes from the caller
			// and no prefix is read. Both rely on stream.Position, so the stream must report its
			// position.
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
					case 10:
					if (instance.asInt == null)
					    instance.asInt = ObjInt.DeserializeLengthDelimited(stream);
					else
						ObjInt.DeserializeLengthDelimited(stream, instance.asInt);
                    continue;
					case 18:
                    instance.asString = ProtocolParser.ReadString(stream);
                    continue;
					case 26:
					if (instance.asItemList == null)
					    instance.asItemList = ObjItemList.DeserializeLengthDelimited(stream);
					else
						ObjItemList.DeserializeLengthDelimited(stream, instance.asItemList);
                    continue;
					case 34:
					if (instance.asBool == null)
					    instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
					else
						ObjBool.DeserializeLengthDelimited(stream, instance.asBool);
                    continue;
					case 42:
                    instance.asBytes = ProtocolParser.ReadBytes(stream);
                    continue;
					case 50:
					if (instance.asFloat == null)
					    instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
					else
						ObjFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                    continue;
				}
			}
		
			
			return instance;
        }

	
		/// <summary>
		/// Fields are written in ascending field number, and null fields are omitted. Nested
		/// messages go through a temporary MemoryStream because their length must be written before
		/// their bytes.
		/// </summary>
		public static void Serialize(Stream stream, Obj instance)
		{
		if (instance.asInt != null)
		{
			stream.WriteByte(10);
			// GetBuffer returns the internal array, which may be larger than the data. Only the
			// first Length bytes are copied, which is why the length is read before the write.
			using (var ms = new MemoryStream())
			{
				ObjInt.Serialize(ms, instance.asInt);
				uint asIntKey = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, asIntKey);
				stream.Write(ms.GetBuffer(), 0, (int)asIntKey);
			}
		}
            // Encoded as UTF-8 with a varint length. For example, "hi" becomes 0x12 0x02 0x68
            // 0x69. An empty string is still written, but a null string is not.
            if(instance.asString != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.asString));
            }
		if (instance.asItemList != null)
		{
			stream.WriteByte(26);
			using (var ms = new MemoryStream())
			{
				ObjItemList.Serialize(ms, instance.asItemList);
				uint asItemListKey = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, asItemListKey);
				stream.Write(ms.GetBuffer(), 0, (int)asItemListKey);
			}
		}
		if (instance.asBool != null)
		{
			stream.WriteByte(34);
			using (var ms = new MemoryStream())
			{
				ObjBool.Serialize(ms, instance.asBool);
				uint asBoolKey = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, asBoolKey);
				stream.Write(ms.GetBuffer(), 0, (int)asBoolKey);
			}
		}
            if(instance.asBytes != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, instance.asBytes);
            }
		if (instance.asFloat != null)
		{
			stream.WriteByte(50);
			using (var ms = new MemoryStream())
			{
				ObjFloat.Serialize(ms, instance.asFloat);
				uint asFloatKey = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, asFloatKey);
				stream.Write(ms.GetBuffer(), 0, (int)asFloatKey);
			}
		}
		}
		/// <summary>
		/// ToArray copies exactly the written bytes, unlike GetBuffer, so the result has no
		/// trailing padding.
		/// </summary>
		public static byte[] SerializeToBytes(Obj instance)
        {
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}	
}
