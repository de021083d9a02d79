/*
 * Reads and writes a message of five optional fields in the protocol buffers wire format, using
 * the SilentOrbit ProtocolParser helpers for varints, keys and byte blocks. Four fields are nested
 * ObjInt messages and the fifth is a raw byte array. The overloads that create a new Msg all hand
 * off to one of three readers that fill an existing instance. Those readers differ only in where
 * the message ends: at the end of the stream, after a varint length prefix, or after a length the
 * caller gives. Serialize writes the present fields in field-number order, and SerializeToBytes
 * runs it over an in-memory buffer.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace Notifier.protocol
{
    /// <summary>
    /// Every field is optional. A null reference means the field was absent on the wire and
    /// Serialize skips it, so a new instance with nothing set serializes to zero bytes.
    /// </summary>
    public class Msg
    
    {
        
        /// <summary>
        /// Field 1, key byte 10. If the field occurs more than once on the wire, later occurrences
        /// are merged into this same ObjInt rather than replacing it.
        /// </summary>
        public ObjInt operation { get; set; }
        
        /// <summary>
        /// Field 2, key byte 18, with the same merge-on-repeat behaviour as operation.
        /// </summary>
        public ObjInt returnCode { get; set; }
        
        /// <summary>
        /// Field 3, key byte 26, with the same merge-on-repeat behaviour as operation.
        /// </summary>
        public ObjInt eventCode { get; set; }
        
        /// <summary>
        /// Field 4, key byte 34, with the same merge-on-repeat behaviour as operation.
        /// </summary>
        public ObjInt actorId { get; set; }
        
        /// <summary>
        /// Field 5, key byte 42, stored as a length-prefixed block. Unlike the ObjInt fields, a
        /// repeated occurrence replaces the earlier array instead of merging.
        /// </summary>
        public byte[] args { get; set; }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this message and nothing after it.
        /// A message embedded among other data needs the length-delimited form.
        /// </summary>
        public static Msg Deserialize(Stream stream)
        {
            Msg instance = new Msg();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the fields, which lets several messages sit one after
        /// another in the same stream.
        /// </summary>
        public static Msg DeserializeLengthDelimited(Stream stream)
        {
            Msg instance = new Msg();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller supplies the byte count, and no prefix is read from the stream.
        /// </summary>
        public static Msg DeserializeLength(Stream stream, int length)
        {
            Msg instance = new Msg();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// The MemoryStream spans exactly the buffer, so the unbounded reader stops at the buffer's
        /// end.
        /// </summary>
        public static Msg Deserialize(byte[] buffer)
        {
            Msg instance = new Msg();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        
        /// <summary>
        /// Fills the given instance. Fields the buffer does not carry keep their current values,
        /// ObjInt fields merge, and args is replaced.
        /// </summary>
        public static Msg Deserialize(byte[] buffer, Msg instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static Msg Deserialize(Stream stream, Msg instance)
        {
            // Loops until ReadByte returns -1. Running out of data between fields is the normal
            // end here, not an error.
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each key byte is the field number shifted left three bits, ORed with the wire
                // type. For example, 10 = 1<<3 | 2 is field 1 with wire type 2 (length-delimited),
                // and 42 = 5<<3 | 2 is field 5. Field numbers up to 15 fit in one key byte, so the
                // switch can match these keys directly.
                switch (keyByte)
                {
                    case 10:
                        // The first occurrence allocates a new ObjInt. Later ones pass the
                        // existing object to the overload that fills it in place.
                        if (instance.operation == null) {
                            instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.operation);
                        continue;
                    case 18:
                        if (instance.returnCode == null) {
                            instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
                        continue;
                    case 26:
                        if (instance.eventCode == null) {
                            instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
                        continue;
                    case 34:
                        if (instance.actorId == null) {
                            instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.actorId);
                        continue;
                    case 42:
                        instance.args = ProtocolParser.ReadBytes(stream);
                        continue;
                    // Any other key, including a multi-byte varint key, is decoded by ReadKey from
                    // this first byte plus the bytes that follow. SkipKey then passes over its
                    // value by wire type, so fields this class does not know do not stop parsing.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is not allowed in the format, so a zero here means the
                        // reader has lost its place in the data.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
            }
            
            return instance;
        }

    
        public static Msg DeserializeLengthDelimited(Stream stream, Msg instance)
        {
            // The limit is the absolute position where the message ends. For example, if a prefix
            // of 5 is read starting at position 0, Position is then 1, so the limit is 6. This
            // relies on Stream.Position, so the stream must support it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Inside a bounded message, an early end of data is an error, unlike in the
                // unbounded reader.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.operation == null) {
                            instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.operation);
                        continue;
                    case 18:
                        if (instance.returnCode == null) {
                            instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
                        continue;
                    case 26:
                        if (instance.eventCode == null) {
                            instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
                        continue;
                    case 34:
                        if (instance.actorId == null) {
                            instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.actorId);
                        continue;
                    case 42:
                        instance.args = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
            }
            
            // If a field's value runs past the limit, Position ends beyond it. The loop then stops
            // and this check rejects the message.
            if(stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            
            return instance;
        }

        
        public static Msg DeserializeLength(Stream stream, int length, Msg instance)
        {
            // Uses the same bounds logic as the length-delimited reader, but the length comes from
            // the caller and no prefix is consumed, so the stream must already be at the first key
            // byte.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.operation == null) {
                            instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.operation);
                        continue;
                    case 18:
                        if (instance.returnCode == null) {
                            instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
                        continue;
                    case 26:
                        if (instance.eventCode == null) {
                            instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
                        continue;
                    case 34:
                        if (instance.actorId == null) {
                            instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
                            continue;
                        }
	        			ObjInt.DeserializeLengthDelimited(stream, instance.actorId);
                        continue;
                    case 42:
                        instance.args = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
            }
            
            if(stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        public static void Serialize(Stream stream, Msg instance)
        {
            // Each nested ObjInt is first written to a scratch buffer, because its byte length
            // must go on the wire before its bytes.
            if(instance.operation != null)
            {
                // The key byte comes before the length prefix, matching case 10 in the readers.
                stream.WriteByte(10);
                using (var msSub10 = new MemoryStream())
                {
                    ObjInt.Serialize(msSub10, instance.operation);
                    
                    uint num10 = (uint)msSub10.Length;
                    ProtocolParser.WriteUInt32(stream, num10);
                    // GetBuffer returns the whole internal array, which may be longer than the
                    // data written, so only num10 bytes are copied.
                    stream.Write(msSub10.GetBuffer(), 0, (int)num10);
                    
                }
            }
            if(instance.returnCode != null)
            {
                stream.WriteByte(18);
                using (var msSub10 = new MemoryStream())
                {
                    ObjInt.Serialize(msSub10, instance.returnCode);
                    
                    uint num10 = (uint)msSub10.Length;
                    ProtocolParser.WriteUInt32(stream, num10);
                    stream.Write(msSub10.GetBuffer(), 0, (int)num10);
                    
                }
            }
            if(instance.eventCode != null)
            {
                stream.WriteByte(26);
                using (var msSub10 = new MemoryStream())
                {
                    ObjInt.Serialize(msSub10, instance.eventCode);
                    
                    uint num10 = (uint)msSub10.Length;
                    ProtocolParser.WriteUInt32(stream, num10);
                    stream.Write(msSub10.GetBuffer(), 0, (int)num10);
                    
                }
            }
            if(instance.actorId != null)
            {
                stream.WriteByte(34);
                using (var msSub10 = new MemoryStream())
                {
                    ObjInt.Serialize(msSub10, instance.actorId);
                    
                    uint num10 = (uint)msSub10.Length;
                    ProtocolParser.WriteUInt32(stream, num10);
                    stream.Write(msSub10.GetBuffer(), 0, (int)num10);
                    
                }
            }
            if(instance.args != null)
            {
                stream.WriteByte(42);
                // The array goes out length-prefixed, matching ReadBytes on the reading side. An
                // empty array still emits the key and a zero length.
                ProtocolParser.WriteBytes(stream, instance.args);
                
            }
        }

        public static byte[] SerializeToBytes(Msg instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies only the bytes written, unlike GetBuffer.
                return ms.ToArray();
            }
        }
    }
}
