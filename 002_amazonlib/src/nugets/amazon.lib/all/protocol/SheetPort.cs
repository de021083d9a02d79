/*
 * Reads and writes a protocol buffers message carrying two optional strings, SheetId as field 1
 * and PortId as field 2, both stored as length-delimited UTF-8. The readers assign each string as
 * they meet it, so a repeated field keeps its last value. An absent field stays as it was, which
 * is null on a new instance. The three readers differ only in their end condition, and the
 * byte-array overloads wrap the buffer in a MemoryStream before reading.
 */
using System;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace Notifier.protocol
{
    public class SheetPort
    
    {
        
        /// <summary>
        /// Null means absent and Serialize omits it. An empty string is still written as its key
        /// followed by a zero length.
        /// </summary>
        public string SheetId { get; set; }
        
        /// <summary>
        /// Null means absent, as with SheetId.
        /// </summary>
        public string PortId { get; set; }

        public static SheetPort Deserialize(Stream stream)
        {
            SheetPort instance = new SheetPort();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static SheetPort DeserializeLengthDelimited(Stream stream)
        {
            SheetPort instance = new SheetPort();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SheetPort DeserializeLength(Stream stream, int length)
        {
            SheetPort instance = new SheetPort();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SheetPort Deserialize(byte[] buffer)
        {
            SheetPort instance = new SheetPort();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        
        /// <summary>
        /// Fills the given instance, so a string the buffer does not carry keeps its current value.
        /// </summary>
        public static SheetPort Deserialize(byte[] buffer, SheetPort instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static SheetPort Deserialize(Stream stream, SheetPort instance)
        {
            // Stops only when ReadByte returns -1, so the stream must end where this message ends.
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2, and key 18 is field 2 with wire type 2.
                    // Both carry a length followed by the string's bytes.
                    case 10:
                        instance.SheetId = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.PortId = ProtocolParser.ReadString(stream);
                        continue;
                    // Any other key is decoded in full by ReadKey and its value skipped by wire
                    // type. Field number 0 is rejected because it cannot occur in valid data.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
            }
            
            return instance;
        }

    
        public static SheetPort DeserializeLengthDelimited(Stream stream, SheetPort instance)
        {
            // The limit is the prefix value plus the Position after the prefix. For example, a
            // prefix of 4 read from position 10 leaves Position at 11, so the limit is 15.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.SheetId = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.PortId = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
            }
            
            // If a string's length carried the read beyond the limit, Position ends past it and
            // the message is rejected.
            if(stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            
            return instance;
        }

        
        public static SheetPort DeserializeLength(Stream stream, int length, SheetPort instance)
        {
            // Counts the caller's length from the current Position, so the stream must already be
            // at the first key byte.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.SheetId = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.PortId = ProtocolParser.ReadString(stream);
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
        
        public static void Serialize(Stream stream, SheetPort instance)
        {
            // For example, a SheetId of two ASCII letters is written as 10, then 2, then its two
            // UTF-8 bytes. The length counts encoded bytes, not characters, so non-ASCII text
            // gives a larger count.
            if(instance.SheetId != null)
            {
                stream.WriteByte(10);
                
                // Encoding first and then calling WriteBytes gives the length prefix from the
                // encoded byte count.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.SheetId));
               }
            if(instance.PortId != null)
            {
                stream.WriteByte(18);
                
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.PortId));
               }
        }

        public static byte[] SerializeToBytes(SheetPort instance)
        {
            using (var ms = new MemoryStream())
            {
                // Writes into an in-memory stream, and ToArray returns just the bytes written.
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
