/*
 * Protocol Buffers message classes for a connection handshake (MsgConnect), RPC frames (MsgRPC), a
 * project reference (ProjectRef) and viewer notifications (MsgViewer), each with static methods to
 * read and write the protobuf wire format through SilentOrbit's ProtocolParser. Every class
 * follows the same pattern: the convenience Deserialize overloads create or wrap an instance, then
 * call one of two core loops. One loop reads tags until the stream ends, and the other stops at a
 * byte limit taken from an explicit or varint length prefix. Nested messages (AppConfig inside
 * MsgConnect, ProjectRef inside MsgViewer) are written into a temporary buffer so their length can
 * be written first, and are read back through the length-delimited path. Reading into an existing
 * instance merges: fields missing from the input keep their old values, except that MsgRPC and
 * MsgViewer reset their code field first.
 */
namespace DorviLin
{
    
    
    /// <summary>Generated from: EvvirelData.proto</summary>
    public class MsgConnect
    {
        
        /// <summary>
        /// Null means field 1 is absent: Serialize then skips it, and the first field-1 occurrence
        /// on read creates the object, while later occurrences are read into that same object
        /// rather than replacing it.
        /// </summary>
        private AppConfig _config = null;
        /// <summary>Field #1, optional</summary>
        public AppConfig config
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }
        
        /// <summary>
        /// Stored as int but carried as a varint through a ulong cast; for example -1 becomes
        /// 0xFFFFFFFFFFFFFFFF on write and is cut back to -1 by the (int) cast on read.
        /// </summary>
        private int _router_id;
        /// <summary>Field #2, default value 0</summary>
        public int router_id
        {
            get
            {
                return _router_id;
            }
            set
            {
                _router_id = value;
            }
        }
        
        /// <summary>
        /// Serialize always writes this field, so false still goes on the wire as tag 24 followed
        /// by a single zero byte.
        /// </summary>
        private bool _connect;
        /// <summary>Field #3, default value false</summary>
        public bool connect
        {
            get
            {
                return _connect;
            }
            set
            {
                _connect = value;
            }
        }
        
        /// <summary>
        /// Always written like connect, as tag 32 followed by the bool varint, whether true or
        /// false.
        /// </summary>
        private bool _master;
        /// <summary>Field #4, default value false</summary>
        public bool master
        {
            get
            {
                return _master;
            }
            set
            {
                _master = value;
            }
        }
        
        /// <summary>
        /// Serialize writes this only when it is non-null, so null and an empty string stay
        /// distinct: an empty string goes out as tag 42 with length 0 and reads back as an empty
        /// string.
        /// </summary>
        private string _environment;
        /// <summary>Field #5, optional</summary>
        public string environment
        {
            get
            {
                return _environment;
            }
            set
            {
                _environment = value;
            }
        }
        
        /// <summary>
        /// Treats the whole rest of the stream as one message with no length prefix, so it stops
        /// only at end of stream; use it only when the stream holds nothing after the message.
        /// </summary>
        public static MsgConnect Deserialize(global::System.IO.Stream stream)
        {
            MsgConnect instance = new MsgConnect();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint byte count first, then parses exactly that many bytes, which allows
        /// several messages to sit back to back in one stream.
        /// </summary>
        public static MsgConnect DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MsgConnect instance = new MsgConnect();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller supplies the byte count; the stream must support Position, because the limit
        /// is computed from it.
        /// </summary>
        public static MsgConnect DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MsgConnect instance = new MsgConnect();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Parses the whole array as a single message through an in-memory stream that is disposed
        /// once parsing ends.
        /// </summary>
        public static MsgConnect Deserialize(byte[] buffer)
        {
            MsgConnect instance = new MsgConnect();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges the buffer into the given instance, so fields missing from the buffer keep
        /// whatever values the instance already had.
        /// </summary>
        public static MsgConnect Deserialize(byte[] buffer, MsgConnect instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Core unbounded loop: read a tag byte, decode the field it names, and repeat until
        /// ReadByte reports end of stream. If a field appears more than once, the last scalar value
        /// wins.
        /// </summary>
        public static MsgConnect Deserialize(global::System.IO.Stream stream, MsgConnect instance)
        {
            while (true)
            {
                // An end of stream here falls between fields and is the normal way out; an end of
                // stream in the middle of a field value is left to the ProtocolParser read that
                // hits it.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Each case is a complete one-byte tag, worked out as field number times 8 plus
                // wire type: 10 = 1*8+2 (length-delimited config), 16 = 2*8+0 (varint), 24 =
                // 3*8+0, 32 = 4*8+0, 42 = 5*8+2. Any other byte, including a known field sent with
                // an unexpected wire type, drops through to the generic key handling.
                switch (keyByte)
                {
                    case 10:
                        // Reusing an existing config means that two field-1 records in one input
                        // are combined into one object.
                        if (instance.config == null)
                            instance.config = AppConfig.DeserializeLengthDelimited(stream);
                        else
                            AppConfig.DeserializeLengthDelimited(stream, instance.config);
                        continue;
                    case 16:
                        // ReadUInt64 returns the full 64-bit varint; the cast keeps its low 32
                        // bits, matching how Serialize sign-extends negative values.
                        instance.router_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.connect = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 32:
                        instance.master = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.environment = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
                // Reached for field numbers this switch does not know, or for tags that need more
                // than one byte; ReadKey rebuilds the key from this first byte and the stream.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field number 0 is never valid in protobuf, so it shows that the stream is
                // misaligned or corrupt rather than holding an unknown field.
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                // Skips the unknown field's value according to its wire type, so later known
                // fields are still read and inputs with extra fields still parse.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        public static MsgConnect DeserializeLengthDelimited(global::System.IO.Stream stream, MsgConnect instance)
        {
            // The length prefix is read as a varint and then cast to int for the bounded loop.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, instance);

        }
        
        public static MsgConnect DeserializeLength(global::System.IO.Stream stream, int length, MsgConnect instance)
        {
            // The end position is absolute: with Position at 5 and length 12, parsing stops once
            // Position reaches 17.
            long limit = stream.Position + length;
            while (true)
            {
                // The limit is checked only between fields, so a field whose value runs past the
                // limit is fully read first and only then reported through the exception below.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                // Unlike the unbounded loop, reaching end of stream before the limit is an error,
                // because the length prefix promised more bytes.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        if (instance.config == null)
                            instance.config = AppConfig.DeserializeLengthDelimited(stream);
                        else
                            AppConfig.DeserializeLengthDelimited(stream, instance.config);
                        continue;
                    case 16:
                        instance.router_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.connect = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 32:
                        instance.master = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.environment = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        /// <summary>
        /// Writes fields in ascending field-number order. The three scalar fields are always
        /// written, and the config and environment fields only when non-null, so a default instance
        /// still produces tags 16, 24 and 32 with zero values.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgConnect instance)
        {
            if (instance.config != null)
            {
                // Tag byte 10 marks field 1 as length-delimited, matching case 10 in the readers.
                stream.WriteByte(10);
                // The nested message goes to a scratch stream first because its byte length must
                // be written before its content.
                using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
                {
                    AppConfig.Serialize(ms, instance.config);
                    uint size = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                    // GetBuffer may return an array longer than the data written, so only the
                    // first size bytes are copied.
                    stream.Write(ms.GetBuffer(), 0, (int)size);
                }
            }
            stream.WriteByte(16);
            // Casting a negative int to ulong sign-extends it, so negative ids take the full
            // ten-byte varint while non-negative ids stay short.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.router_id)));
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.connect);
            stream.WriteByte(32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.master);
            if (instance.environment != null)
            {
                stream.WriteByte(42);
                // Written as a UTF-8 byte count followed by the bytes; ReadString on the read side
                // decodes this same layout.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.environment));
            }
        }
        
        /// <summary>
        /// ToArray returns exactly the written bytes, without the spare capacity GetBuffer would
        /// expose.
        /// </summary>
        public static byte[] SerializeToBytes(MsgConnect instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
    /// <summary>Generated from: EvvirelData.proto</summary>
    public class MsgRPC
    {
        /// <summary>
        /// Carried on the wire as a plain varint. Readers cast the number straight to this enum, so
        /// a value outside 0 to 6 is kept as an undefined Code rather than rejected.
        /// </summary>
        public enum Code
        {
            
            action = 0,
            
            request = 1,
            
            answer = 2,
            
            task_request = 3,
            
            task_answer = 4,
            
            task_cancel = 5,
            
            task_progress = 6,
        }
        
        /// <summary>
        /// Starts as action (0), and every Deserialize call resets it to action before reading.
        /// </summary>
        private Code _code = Code.action;
        /// <summary>Field #1, required, default value Code.action</summary>
        public Code code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }
        
        /// <summary>
        /// Serialize always writes this value; the readers never check that it was present, so a
        /// message without field 2 leaves the earlier value, which is 0 on a fresh instance.
        /// </summary>
        private int _marker;
        /// <summary>Field #2, required</summary>
        public int marker
        {
            get
            {
                return _marker;
            }
            set
            {
                _marker = value;
            }
        }
        
        private string _method;
        /// <summary>Field #3, optional</summary>
        public string method
        {
            get
            {
                return _method;
            }
            set
            {
                _method = value;
            }
        }
        
        /// <summary>
        /// Null omits field 4 entirely, while an empty array is still written as tag 34 with length
        /// 0.
        /// </summary>
        private byte[] _data = null;
        /// <summary>method parameters or returned value</summary>
        /// <remarks>
        /// Field #4, optional
        /// </remarks>
        public byte[] data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }
        
        /// <summary>
        /// Always serialized, with negative values sign-extended to a ten-byte varint just like
        /// marker.
        /// </summary>
        private int _result;
        /// <summary>Field #5, required, default value 0</summary>
        public int result
        {
            get
            {
                return _result;
            }
            set
            {
                _result = value;
            }
        }
        
        public static MsgRPC Deserialize(global::System.IO.Stream stream)
        {
            MsgRPC instance = new MsgRPC();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static MsgRPC DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MsgRPC instance = new MsgRPC();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgRPC DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MsgRPC instance = new MsgRPC();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static MsgRPC Deserialize(byte[] buffer)
        {
            MsgRPC instance = new MsgRPC();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgRPC Deserialize(byte[] buffer, MsgRPC instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Only code is reset before parsing; marker, method, data and result keep their earlier
        /// values unless the input supplies them.
        /// </summary>
        public static MsgRPC Deserialize(global::System.IO.Stream stream, MsgRPC instance)
        {
            // Without this reset, reusing an instance for a message that lacks field 1 would carry
            // over the previous message's code.
            instance.code = Code.action;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    // Tags here: 8 = field 1 varint, 16 = field 2 varint, 26 = field 3 string, 34
                    // = field 4 bytes, 40 = field 5 varint.
                    case 8:
                        instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.marker = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.method = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        // Replaces data with a new array holding the length-prefixed bytes; it
                        // does not append to any earlier array.
                        instance.data = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 40:
                        instance.result = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        public static MsgRPC DeserializeLengthDelimited(global::System.IO.Stream stream, MsgRPC instance)
        {
            // DeserializeLength resets code again, so this assignment only matters if the length
            // read throws first.
            instance.code = Code.action;
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, instance);

        }
        
        public static MsgRPC DeserializeLength(global::System.IO.Stream stream, int length, MsgRPC instance)
        {
            // Same reset as in the unbounded loop, so instances parsed with or without a length
            // prefix start from the same code value.
            instance.code = Code.action;
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.marker = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.method = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.data = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 40:
                        instance.result = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        /// <summary>
        /// Writes code, marker and result every time, even when they are zero, and writes method
        /// and data only when they are non-null; the order follows field numbers 1 to 5.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgRPC instance)
        {
            stream.WriteByte(8);
            // The enum's numeric value is written directly; with values 0 to 6 it always fits in
            // one varint byte.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.code)));
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.marker)));
            if (instance.method != null)
            {
                stream.WriteByte(26);
                // The string is written as length-prefixed UTF-8, the layout ReadString expects on
                // the read side.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.method));
            }
            if (instance.data != null)
            {
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.data);
            }
            // Tag 40 = field 5, varint.
            stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.result)));
        }
        
        public static byte[] SerializeToBytes(MsgRPC instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
    /// <summary>Project reference</summary>
    /// <remarks>
    /// Generated from: EvvirelData.proto, message ProjectRef:
    /// Project reference
    /// </remarks>
    public class ProjectRef
    {
        
        /// <summary>
        /// Marked required in its summary, but Serialize skips this field when it is null, and the
        /// readers do not insist on it.
        /// </summary>
        private string _bucketName;
        /// <summary>Field #1, required</summary>
        public string bucketName
        {
            get
            {
                return _bucketName;
            }
            set
            {
                _bucketName = value;
            }
        }
        
        /// <summary>
        /// Like bucketName: written only when non-null, and on read it keeps any earlier value if
        /// field 2 is missing.
        /// </summary>
        private string _filePath;
        /// <summary>Field #2, required</summary>
        public string filePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }
        
        public static ProjectRef Deserialize(global::System.IO.Stream stream)
        {
            ProjectRef instance = new ProjectRef();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ProjectRef DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            ProjectRef instance = new ProjectRef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ProjectRef DeserializeLength(global::System.IO.Stream stream, int length)
        {
            ProjectRef instance = new ProjectRef();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ProjectRef Deserialize(byte[] buffer)
        {
            ProjectRef instance = new ProjectRef();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ProjectRef Deserialize(byte[] buffer, ProjectRef instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// No field is reset before parsing, so reading into a reused instance keeps bucketName or
        /// filePath from before when the input omits them.
        /// </summary>
        public static ProjectRef Deserialize(global::System.IO.Stream stream, ProjectRef instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // 10 = field 1 length-delimited and 18 = field 2 length-delimited; both are read
                // as strings.
                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        public static ProjectRef DeserializeLengthDelimited(global::System.IO.Stream stream, ProjectRef instance)
        {
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, instance);

        }
        
        /// <summary>
        /// When this runs as a nested read from MsgViewer, the limit is the nested length prefix,
        /// so parsing stops at the end of the ProjectRef bytes and not at the end of the outer
        /// message.
        /// </summary>
        public static ProjectRef DeserializeLength(global::System.IO.Stream stream, int length, ProjectRef instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        /// <summary>
        /// With both strings null nothing is written, so the nested copy inside MsgViewer becomes
        /// tag 18 followed by length 0.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, ProjectRef instance)
        {
            if (instance.bucketName != null)
            {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.bucketName));
            }
            if (instance.filePath != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.filePath));
            }
        }
        
        public static byte[] SerializeToBytes(ProjectRef instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
        /// <summary>Message received from Revit addin</summary>
    /// <remarks>
    /// Generated from: EvvirelData.proto, message MsgViewer:
    /// Message received from Revit addin
    /// </remarks>
    public class MsgViewer
    {
        
        /// <summary>
        /// Sent as a varint under tag 8. Like MsgRPC.Code, any number read in is cast without
        /// checking, so values other than 0 to 3 survive as undefined members.
        /// </summary>
        public enum Code
        {
            
            /// <summary>
            /// to fix possible exception on empty msg, please don't use
            /// </summary>
            Unknown = 0,
            
            /// <summary>
            /// Project opened and activated in Revit
            /// </summary>
            ProjectOpened = 1,
            
            /// <summary>
            /// Project closed in Revit
            /// </summary>
            ProjectClosed = 2,
            
            /// <summary>
            /// HWND of Revit window
            /// </summary>
            HWND = 3,
        }
        
        /// <summary>
        /// Unknown (0) is both the starting value and the value every reader resets to before
        /// parsing.
        /// </summary>
        private Code _code = Code.Unknown;
        /// <summary>Field #1, required, default value Code.Unknown</summary>
        public Code code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }
        
        /// <summary>
        /// Null means field 2 is absent. The readers create the object on first sight, read later
        /// copies into the same object, and Serialize writes it only when it is non-null.
        /// </summary>
        private ProjectRef _projectRef = null;
        /// <summary>Field #2, optional</summary>
        public ProjectRef projectRef
        {
            get
            {
                return _projectRef;
            }
            set
            {
                _projectRef = value;
            }
        }
        
        /// <summary>
        /// Optional string: omitted when null, and written as tag 26 with UTF-8 bytes otherwise.
        /// </summary>
        private string _projectTitle;
        /// <summary>Field #3, optional</summary>
        public string projectTitle
        {
            get
            {
                return _projectTitle;
            }
            set
            {
                _projectTitle = value;
            }
        }
        
        /// <summary>
        /// Unsigned 64-bit, so it is written and read as a varint with no sign handling or cast.
        /// </summary>
        private ulong _hwnd;
        /// <summary>Field #4, required</summary>
        public ulong hwnd
        {
            get
            {
                return _hwnd;
            }
            set
            {
                _hwnd = value;
            }
        }
        
        public static MsgViewer Deserialize(global::System.IO.Stream stream)
        {
            MsgViewer instance = new MsgViewer();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static MsgViewer DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MsgViewer instance = new MsgViewer();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgViewer DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MsgViewer instance = new MsgViewer();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static MsgViewer Deserialize(byte[] buffer)
        {
            MsgViewer instance = new MsgViewer();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgViewer Deserialize(byte[] buffer, MsgViewer instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgViewer Deserialize(global::System.IO.Stream stream, MsgViewer instance)
        {
            // Resets code only; projectRef, projectTitle and hwnd keep earlier values when they
            // are missing from the input.
            instance.code = Code.Unknown;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    // Tags here: 8 = field 1 varint, 18 = field 2 nested message, 26 = field 3
                    // string, 32 = field 4 varint.
                    case 8:
                        instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // The nested reader consumes its own length prefix, so the outer loop
                        // resumes right after the ProjectRef bytes.
                        if (instance.projectRef == null)
                            instance.projectRef = ProjectRef.DeserializeLengthDelimited(stream);
                        else
                            ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
                        continue;
                    case 26:
                        instance.projectTitle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        // ReadUInt64 already returns ulong, so the value is stored unchanged.
                        instance.hwnd = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        public static MsgViewer DeserializeLengthDelimited(global::System.IO.Stream stream, MsgViewer instance)
        {
            instance.code = Code.Unknown;
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, instance);

        }
        
        public static MsgViewer DeserializeLength(global::System.IO.Stream stream, int length, MsgViewer instance)
        {
            // Reset here as well, so the bounded and unbounded readers give the same code when
            // field 1 is missing.
            instance.code = Code.Unknown;
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.projectRef == null)
                            instance.projectRef = ProjectRef.DeserializeLengthDelimited(stream);
                        else
                            ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
                        continue;
                    case 26:
                        instance.projectTitle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.hwnd = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                }
                
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;

        }
        
        /// <summary>
        /// Writes code and hwnd every time, and projectRef and projectTitle only when they are
        /// non-null, in field-number order.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, MsgViewer instance)
        {
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)(instance.code)));
            if (instance.projectRef != null)
            {
                stream.WriteByte(18);
                // The ProjectRef is serialized into a scratch buffer so its length can be written
                // ahead of it, mirroring how MsgConnect writes config.
                using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
                {
                    ProjectRef.Serialize(ms, instance.projectRef);
                    uint size = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                    // Only size bytes are copied, because GetBuffer may return extra unused
                    // capacity.
                    stream.Write(ms.GetBuffer(), 0, (int)size);
                }
            }
            if (instance.projectTitle != null)
            {
                stream.WriteByte(26);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.projectTitle));
            }
            stream.WriteByte(32);
            // Written as a plain unsigned varint, so large values take up to ten bytes.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.hwnd);
        }
        
        /// <summary>
        /// Gives exactly the serialized bytes, which Deserialize(byte[]) reads back as one message.
        /// </summary>
        public static byte[] SerializeToBytes(MsgViewer instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
}
