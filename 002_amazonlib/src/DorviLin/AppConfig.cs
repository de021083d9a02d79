/*
 * Hand-written protobuf codec for the connect config. Serialize writes the fields in order, and
 * writes custom_id only when it is set. DeserializeLength reads fields in any order up to a byte
 * limit: it matches the four known keys by their single key byte and skips unknown fields. The
 * entry points differ only in how the limit is found: from the whole array, or from a length
 * prefix read off the stream.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>What an app tells the service when it connects: its kind, version and own id
    /// (protobuf message, field 1 type, 2 major_version, 3 minor_version, 4 custom_id).</summary>
    public class AppConfig
    {
        public AppType type;
        public int major_version;
        public int minor_version;
        public string custom_id;

        public static AppConfig Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return DeserializeLength(ms, buffer.Length, new AppConfig());
        }

        public static AppConfig DeserializeLengthDelimited(Stream stream)
        {
            return DeserializeLengthDelimited(stream, new AppConfig());
        }

        public static AppConfig DeserializeLengthDelimited(Stream stream, AppConfig instance)
        {
            // The prefix is a varint byte count; a prefix of 5 means the next 5 bytes are the
            // body.
            long length = ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, instance);
        }

        public static AppConfig DeserializeLength(Stream stream, int length, AppConfig instance)
        {
            // The limit is absolute within the stream, so a config can be read from the middle of
            // a larger stream.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    // Each key byte is the field number times 8 plus the wire type. So 8, 16 and
                    // 24 are fields 1 to 3 as varints, and 34 is field 4 (4 × 8 + 2) as
                    // length-delimited.
                    case 8:
                        instance.type = (AppType)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 34:
                        instance.custom_id = ProtocolParser.ReadString(stream);
                        continue;
                }
                // Any other key is parsed as a full, possibly multi-byte key and its value is
                // skipped; field 0 never occurs in a valid message.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            // A last field whose value runs past the limit leaves the position beyond it, and that
            // is reported, not accepted.
            if (stream.Position > limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static void Serialize(Stream stream, AppConfig instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            stream.WriteByte(16);
            // Negative ints are written as 64-bit two's complement, so -1 takes 10 bytes.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
            if (instance.custom_id != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.custom_id));
            }
        }

        public static byte[] SerializeToBytes(AppConfig instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
