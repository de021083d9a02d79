/*
 * Reads and writes a one-field protocol buffers message that holds a Code value as a varint. Each
 * of the three readers first resets code to UpdateRevision, so a message that leaves the field out
 * still yields 1. After that they differ only in where they stop: at the end of the stream, after
 * a varint length prefix, or after a length the caller gives. Serialize always writes the field,
 * so its output is never empty.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace Notifier.protocol
{
    public class ProjectOperation
    {
        /// <summary>
        /// Updated is a second name for the value 1. It compares equal to UpdateRevision, and no
        /// separate value exists for it.
        /// </summary>
        public enum Code
        {
            UpdateRevision = 1,
            Updated = UpdateRevision,
        }
        
        
        public Code code { get; set; }

        public static ProjectOperation Deserialize(Stream stream)
        {
            ProjectOperation instance = new ProjectOperation();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ProjectOperation DeserializeLengthDelimited(Stream stream)
        {
            ProjectOperation instance = new ProjectOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ProjectOperation DeserializeLength(Stream stream, int length)
        {
            ProjectOperation instance = new ProjectOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ProjectOperation Deserialize(byte[] buffer)
        {
            ProjectOperation instance = new ProjectOperation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        
        public static ProjectOperation Deserialize(byte[] buffer, ProjectOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ProjectOperation Deserialize(Stream stream, ProjectOperation instance)
        {
            // The reset also overwrites any code already held by an instance the caller passes in,
            // so the overloads that take an instance do not keep an earlier value.
            instance.code = Code.UpdateRevision;
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 8 is field 1 with wire type 0, a varint: 1<<3 | 0.
                    case 8:
                        // The cast keeps whatever number arrives. A value such as 7 becomes
                        // (Code)7, even though no member has that value.
                        instance.code = (Code) ProtocolParser.ReadUInt64(stream);
                        continue;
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

    
        public static ProjectOperation DeserializeLengthDelimited(Stream stream, ProjectOperation instance)
        {
            instance.code = Code.UpdateRevision;
            // The prefix is read first, so adding the current Position afterwards gives the
            // absolute end of the message.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Inside the bounded message, running out of data before the limit is an error
                // rather than a normal stop.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code) ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
            }
            
            // Rejects a message whose last field was read beyond the announced length.
            if(stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            
            return instance;
        }

        
        public static ProjectOperation DeserializeLength(Stream stream, int length, ProjectOperation instance)
        {
            instance.code = Code.UpdateRevision;
            // Counts the caller's length from the current Position, without reading any prefix.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code) ProtocolParser.ReadUInt64(stream);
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
        
        public static void Serialize(Stream stream, ProjectOperation instance)
        {
            // Written even when code holds the default. For example, UpdateRevision produces
            // exactly the two bytes 8 and 1.
            stream.WriteByte(8);
            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
        }

        public static byte[] SerializeToBytes(ProjectOperation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
