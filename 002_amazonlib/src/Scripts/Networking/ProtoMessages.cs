/*
 * Every message type below follows one pattern. Static Deserialize overloads parse into a new or a
 * supplied instance. Serialize and SerializeToBytes write the protocol buffer wire form without
 * any length prefix. Each field starts with a key byte equal to field number times eight plus wire
 * type.
 */
namespace DorviLin {
  /// <summary>
  /// Progress report with five fields. Key 13 is field 1 as fixed 32-bit, 18 is field 2 as
  /// length-prefixed, and 24, 32 and 40 are fields 3 to 5 as varints. The Deserialize variants fill
  /// the instance in place and overwrite only fields present in the input, so a reused instance
  /// keeps its old values for absent fields.
  /// </summary>
  public class MsgProgress {
    /// <summary>
    /// Field 1, carried as four little-endian bytes, the layout used by both
    /// BinaryReader.ReadSingle and BinaryWriter.Write(float).
    /// </summary>
    public float progress { get; set; }
    /// <summary>
    /// Field 2. Serialize omits it when null, so null and an empty string stay distinct across a
    /// round trip.
    /// </summary>
    public string info { get; set; }
    /// <summary>
    /// Field 3, written by widening to ulong. A negative value such as -1 becomes the ten-byte
    /// varint of 0xFFFFFFFFFFFFFFFF, and reading truncates it back to -1.
    /// </summary>
    public int operation { get; set; }
    /// <summary>
    /// Fields 4 and 5 are converted between long and ulong without losing bits, so negative values
    /// also survive a round trip, at ten varint bytes each.
    /// </summary>
    public long complete { get; set; }
    public long total { get; set; }
    /// <summary>
    /// Reads until the stream reports its end, so the message must fill the rest of the stream; any
    /// trailing bytes would be parsed as more fields.
    /// </summary>
    public static MsgProgress Deserialize(System.IO.Stream stream) {
      MsgProgress instance = new MsgProgress();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint byte count before the message, which lets several messages follow each
    /// other in one stream. The stream must support Position.
    /// </summary>
    public static MsgProgress DeserializeLengthDelimited(System.IO.Stream stream) {
      MsgProgress instance = new MsgProgress();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// For callers that already know the byte count, for example from an enclosing message. No
    /// prefix is read.
    /// </summary>
    public static MsgProgress DeserializeLength(System.IO.Stream stream, int length) {
      MsgProgress instance = new MsgProgress();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is parsed as one message. An empty array yields an instance with all default
    /// values.
    /// </summary>
    public static MsgProgress Deserialize(byte[] buffer) {
      MsgProgress instance = new MsgProgress();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills a caller-supplied instance. Fields missing from the buffer keep whatever the instance
    /// already held.
    /// </summary>
    public static MsgProgress Deserialize(byte[] buffer, MsgProgress instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Each pass reads one key byte and dispatches on it. A -1 between fields is the normal end of
    /// the message; running out inside a field is left to the reader calls.
    /// </summary>
    public static MsgProgress Deserialize(System.IO.Stream stream, MsgProgress instance) {
      // Used only for the fixed 32-bit float. The other fields are read straight from the stream
      // by ProtocolParser.
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      while (true) {
        int v = stream.ReadByte();
        if (v == -1)
          break;
        switch (v) {
          // Field 1 with wire type 5: four raw bytes.
          case 13:
            instance.progress = br.ReadSingle();
            continue;
          // Field 2 with wire type 2: a varint byte count followed by that many UTF-8 bytes.
          case 18:
            instance.info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          // Fields 3 to 5 are varints. If a field appears twice, the later value overwrites the
          // earlier one.
          case 24:
            instance.operation = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.complete = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.total = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          // Any other byte starts a key for an unknown field, or for a known field sent with a
          // different wire type. ReadKey finishes decoding keys longer than one byte. SkipKey
          // discards the value according to its wire type, so extra fields from other senders are
          // tolerated.
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) v, stream);
            // Field number 0 is not allowed by the format and usually means the reader is
            // misaligned or the bytes are not this message.
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgProgress DeserializeLengthDelimited(System.IO.Stream stream, MsgProgress instance) {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      // The prefix is the message size in bytes, and adding the position after the prefix gives
      // the absolute end offset. For example, prefix 15 read at offset 0 leaves Position at 1, so
      // parsing stops at 16.
      long pos = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      pos += stream.Position;
      // Parsing stops exactly at the end offset. A field whose value crosses the end pushes
      // Position beyond it, and the next check throws instead of reading into whatever follows.
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        // End of stream is an error here, because the prefix promised more bytes.
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 13:
            instance.progress = br.ReadSingle();
            continue;
          case 18:
            instance.info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 24:
            instance.operation = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.complete = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.total = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgProgress DeserializeLength(System.IO.Stream stream, int length, MsgProgress instance) {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      // Same bounds logic as the length-delimited form, with the end taken from the given length.
      // A length of 0 reads nothing and returns the instance unchanged.
      long pos = stream.Position + (long) length;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 13:
            instance.progress = br.ReadSingle();
            continue;
          case 18:
            instance.info = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case 24:
            instance.operation = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.complete = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case 40:
            instance.total = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Writes fields in number order. progress, operation, complete and total are always written,
    /// even when zero; only info is optional. For example, progress 0.5, info "ok", operation 2,
    /// complete 10 and total 100 give 13, 00 00 00 3F, 18, 02, 6F 6B, 24, 02, 32, 0A, 40, 64,
    /// fifteen bytes in all.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, MsgProgress instance) {
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
      stream.WriteByte((byte) 13);
      bw.Write(instance.progress);
      if (instance.info != null) {
        stream.WriteByte((byte) 18);
        // WriteBytes writes the varint length and then the bytes, which is the layout ReadString
        // expects. The length counts UTF-8 bytes, not characters.
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.info));
      }
      stream.WriteByte((byte) 24);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.operation);
      stream.WriteByte((byte) 32);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.complete);
      stream.WriteByte((byte) 40);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.total);
    }

    /// <summary>
    /// Serializes into a fresh MemoryStream and returns a copy of its contents. The result has no
    /// length prefix, so read it with Deserialize(byte[]).
    /// </summary>
    public static byte[] SerializeToBytes(MsgProgress instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
  /// <summary>
  /// Message with a single enum field, number 1 as a varint, key byte 8.
  /// </summary>
  public class MsgEditor {
    /// <summary>
    /// Values from the wire are cast without checking, so a number with no declared member, such as
    /// 3, is stored as (Code)3.
    /// </summary>
    public MsgEditor.Code code { get; set; }
    public static MsgEditor Deserialize(System.IO.Stream stream) {
      MsgEditor instance = new MsgEditor();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgEditor DeserializeLengthDelimited(System.IO.Stream stream) {
      MsgEditor instance = new MsgEditor();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgEditor DeserializeLength(System.IO.Stream stream, int length) {
      MsgEditor instance = new MsgEditor();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgEditor Deserialize(byte[] buffer) {
      MsgEditor instance = new MsgEditor();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static MsgEditor Deserialize(byte[] buffer, MsgEditor instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Unlike the other messages here, resets code to Unknown first, so an absent field reads as
    /// Unknown even on a reused instance.
    /// </summary>
    public static MsgEditor Deserialize(System.IO.Stream stream, MsgEditor instance) {
      instance.code = MsgEditor.Code.Unknown;
      while (true) {
        int num = stream.ReadByte();
        if (num == -1)
          break;
        switch (num) {
          case 8:
            // The 64-bit varint is cast straight to the enum.
            instance.code = (MsgEditor.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgEditor DeserializeLengthDelimited(System.IO.Stream stream, MsgEditor instance) {
      instance.code = MsgEditor.Code.Unknown;
      // The end offset is the varint prefix plus the position after it, as in the other
      // length-delimited readers.
      long pos = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      pos += stream.Position;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 8:
            instance.code = (MsgEditor.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgEditor DeserializeLength(System.IO.Stream stream, int length, MsgEditor instance) {
      instance.code = MsgEditor.Code.Unknown;
      // With length 0 the loop never runs, and the result is Unknown because of the reset above.
      long pos = stream.Position + (long) length;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 8:
            instance.code = (MsgEditor.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Always writes the field, so Unknown goes out as the two bytes 8, 0.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, MsgEditor instance) {
      stream.WriteByte((byte) 8);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.code);
    }
    
    public static byte[] SerializeToBytes(MsgEditor instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

    /// <summary>
    /// Unknown is 0, which is both the enum default and the value set when the field is absent.
    /// </summary>
    public enum Code {
      Unknown = 0,
    }

    public enum Result {
      Unknown = 0,
    }
  }

  /// <summary>
  /// One repeated string field, number 1 length-prefixed, key byte 10. Each string is its own
  /// occurrence of the field, and order is kept.
  /// </summary>
  public class MsgStrings {
    public System.Collections.Generic.List<string> list { get; set; }
    public static MsgStrings Deserialize(System.IO.Stream stream) {
      MsgStrings instance = new MsgStrings();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgStrings DeserializeLengthDelimited(System.IO.Stream stream) {
      MsgStrings instance = new MsgStrings();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgStrings DeserializeLength(System.IO.Stream stream, int length) {
      MsgStrings instance = new MsgStrings();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgStrings Deserialize(byte[] buffer) {
      MsgStrings instance = new MsgStrings();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static MsgStrings Deserialize(byte[] buffer, MsgStrings instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Creates the list on first use and then appends to it. Deserializing into an instance that
    /// already holds strings adds to them rather than replacing them. Empty input leaves an empty
    /// list, not null.
    /// </summary>
    public static MsgStrings Deserialize(System.IO.Stream stream, MsgStrings instance) {
      if (instance.list == null)
        instance.list = new System.Collections.Generic.List<string>();
      while (true) {
        int num = stream.ReadByte();
        if (num == -1)
          break;
        switch (num) {
          case 10:
            // Each occurrence adds one entry. For example, the bytes 10, 01, 61, 10, 00 produce
            // the list "a" followed by "".
            instance.list.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgStrings DeserializeLengthDelimited(System.IO.Stream stream, MsgStrings instance) {
      if (instance.list == null)
        instance.list = new System.Collections.Generic.List<string>();
      // Prefix plus current position gives the end offset. Strings are appended until Position
      // reaches it exactly.
      long pos = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      pos += stream.Position;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 10:
            instance.list.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgStrings DeserializeLength(System.IO.Stream stream, int length, MsgStrings instance) {
      if (instance.list == null)
        instance.list = new System.Collections.Generic.List<string>();
      // The list is still created when length is 0, so the result is never null.
      long pos = stream.Position + (long) length;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 10:
            instance.list.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// A null list and an empty list both produce zero bytes, and both read back as an empty list.
    /// Entries must be non-null, because Encoding.UTF8.GetBytes throws ArgumentNullException on
    /// null.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, MsgStrings instance) {
      if (instance.list != null) {
        foreach (var s in instance.list) {
          stream.WriteByte((byte) 10);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(s));
        }
      }
    }

    public static byte[] SerializeToBytes(MsgStrings instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }

  /// <summary>
  /// Message with one int field, number 1 as a varint, key byte 8.
  /// </summary>
  public class MsgArgInt {
    public int val { get; set; }    
    public static MsgArgInt Deserialize(System.IO.Stream stream) {
      MsgArgInt instance = new MsgArgInt();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgArgInt DeserializeLengthDelimited(System.IO.Stream stream) {
      MsgArgInt instance = new MsgArgInt();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgArgInt DeserializeLength(System.IO.Stream stream, int length) {
      MsgArgInt instance = new MsgArgInt();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgArgInt Deserialize(byte[] buffer) {
      MsgArgInt instance = new MsgArgInt();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static MsgArgInt Deserialize(byte[] buffer, MsgArgInt instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Nothing is reset, so if the field is absent val keeps its previous value, or 0 on a new
    /// instance.
    /// </summary>
    public static MsgArgInt Deserialize(System.IO.Stream stream, MsgArgInt instance) {
      while (true) {
        int num = stream.ReadByte();
        if (num == -1)
          break;
        switch (num) {
          case 8:
            // Reads the full 64-bit varint and keeps the low 32 bits. For example, the varint for
            // 0xFFFFFFFFFFFFFFFF becomes -1.
            instance.val = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgArgInt DeserializeLengthDelimited(System.IO.Stream stream, MsgArgInt instance) {
      // For input 02, 08, 05 read from offset 0, the prefix is 2 and Position becomes 1, so the
      // end is 3 and val becomes 5.
      long pos = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      pos += stream.Position;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 8:
            instance.val = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgArgInt DeserializeLength(System.IO.Stream stream, int length, MsgArgInt instance) {
      long pos = stream.Position + (long) length;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 8:
            instance.val = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Always writes the field. 0 becomes 8, 0 and 5 becomes 8, 5, while -1 takes eleven bytes: the
    /// key plus ten varint bytes.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, MsgArgInt instance) {
      stream.WriteByte((byte) 8);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.val);
    }

    public static byte[] SerializeToBytes(MsgArgInt instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }

  public partial class MsgArgBool {
    /// <summary>
    /// Message with one bool field, number 1 as a varint, key byte 8.
    /// </summary>
    public bool val { get; set; }
    public static MsgArgBool Deserialize(System.IO.Stream stream) {
      MsgArgBool instance = new MsgArgBool();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgArgBool DeserializeLengthDelimited(System.IO.Stream stream) {
      MsgArgBool instance = new MsgArgBool();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgArgBool DeserializeLength(System.IO.Stream stream, int length) {
      MsgArgBool instance = new MsgArgBool();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgArgBool Deserialize(byte[] buffer) {
      MsgArgBool instance = new MsgArgBool();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static MsgArgBool Deserialize(byte[] buffer, MsgArgBool instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Nothing is reset, so an absent field leaves val as it was.
    /// </summary>
    public static MsgArgBool Deserialize(System.IO.Stream stream, MsgArgBool instance) {
      while (true) {
        int num = stream.ReadByte();
        if (num == -1)
          break;
        switch (num) {
          case 8:
            instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgArgBool DeserializeLengthDelimited(System.IO.Stream stream, MsgArgBool instance) {
      long pos = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      pos += stream.Position;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 8:
            instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgArgBool DeserializeLength(System.IO.Stream stream, int length, MsgArgBool instance) {
      long pos = stream.Position + (long) length;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 8:
            instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Writes the field even for false, so the output is never empty.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, MsgArgBool instance) {
      stream.WriteByte((byte) 8);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.val);
    }

    public static byte[] SerializeToBytes(MsgArgBool instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }

  /// <summary>
  /// Message with one float field, number 1 as fixed 32-bit, key byte 13.
  /// </summary>
  public class MsgArgFloat {
    public float val { get; set; }
    public static MsgArgFloat Deserialize(System.IO.Stream stream) {
      MsgArgFloat instance = new MsgArgFloat();
      Deserialize(stream, instance);
      return instance;
    }

    public static MsgArgFloat DeserializeLengthDelimited(System.IO.Stream stream) {
      MsgArgFloat instance = new MsgArgFloat();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static MsgArgFloat DeserializeLength(System.IO.Stream stream, int length) {
      MsgArgFloat instance = new MsgArgFloat();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static MsgArgFloat Deserialize(byte[] buffer) {
      MsgArgFloat instance = new MsgArgFloat();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static MsgArgFloat Deserialize(byte[] buffer, MsgArgFloat instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Only key 13 is recognised. A value sent under any other key lands in the default branch and
    /// is skipped, leaving val unchanged.
    /// </summary>
    public static MsgArgFloat Deserialize(System.IO.Stream stream, MsgArgFloat instance) {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      while (true) {
        int num = stream.ReadByte();
        if (num == -1)
          break;
        switch (num) {
          case 13:
            instance.val = br.ReadSingle();
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgArgFloat DeserializeLengthDelimited(System.IO.Stream stream, MsgArgFloat instance) {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      // Reads the byte count first. The float's four bytes plus its key make a prefix of 5 for a
      // message produced by Serialize.
      long pos = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      pos += stream.Position;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 13:
            instance.val = br.ReadSingle();
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static MsgArgFloat DeserializeLength(System.IO.Stream stream, int length, MsgArgFloat instance) {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      long pos = stream.Position + (long) length;
      while (stream.Position != pos) {
        if (stream.Position >= pos)
          throw new System.InvalidOperationException("Read past max limit");
        int num = stream.ReadByte();
        if (num == -1)
          throw new System.IO.EndOfStreamException();
        switch (num) {
          case 13:
            instance.val = br.ReadSingle();
            continue;
          default:
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) num, stream);
            if (key.Field == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    /// <summary>
    /// Output is always five bytes: key 13 followed by the float's four little-endian bytes. For
    /// example, 1.0f gives 13, 00 00 80 3F.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, MsgArgFloat instance) {
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
      stream.WriteByte((byte) 13);
      bw.Write(instance.val);
    }

    /// <summary>
    /// Returns a copy of the five-byte body, without a length prefix.
    /// </summary>
    public static byte[] SerializeToBytes(MsgArgFloat instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
