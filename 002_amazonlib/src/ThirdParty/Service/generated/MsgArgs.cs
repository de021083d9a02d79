/*
 * Reads and writes MsgArgs, a protobuf message whose only field is a repeated list of MsgArg, each
 * stored as a length-prefixed entry under field 1. Deserializing appends to arg, creating the list
 * first if needed, and hands each entry to MsgArg.DeserializeLengthDelimited. Serializing writes
 * one key, length and body per list item, in list order. The three Deserialize forms differ only
 * in where reading stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class MsgArgs
	{
		/// <summary>
		/// After any Deserialize call this list is non-null, even when the input has no entries.
		/// </summary>
		public List<MsgArg> arg { get; set; }
		
		public static MsgArgs Deserialize(Stream stream)
		{
			MsgArgs instance = new MsgArgs();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MsgArgs DeserializeLengthDelimited(Stream stream)
		{
			MsgArgs instance = new MsgArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MsgArgs DeserializeLength(Stream stream, int length)
		{
			MsgArgs instance = new MsgArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MsgArgs Deserialize(byte[] buffer)
		{
			MsgArgs instance = new MsgArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static MsgArgs Deserialize(byte[] buffer, MsgArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static MsgArgs Deserialize(Stream stream, MsgArgs instance)
		{
			// Creating the list before reading means an empty stream yields an empty list, not
			// null. A passed-in instance keeps its existing items, and new ones are appended after
			// them.
			if(instance.arg == null)
				instance.arg = new List<MsgArg>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// Key 10 is field 1 with wire type 2. Every occurrence adds one element, which
					// is how a protobuf repeated message field is encoded.
					case 10:
						instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			
			return instance;
		}
		
		public static MsgArgs DeserializeLengthDelimited(Stream stream, MsgArgs instance)
		{
			if(instance.arg == null)
				instance.arg = new List<MsgArg>();
			// This bounds the whole list. Each MsgArg inside reads its own prefix and limit, and
			// the two must line up or the checks after the loops throw.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static MsgArgs DeserializeLength(Stream stream, int length, MsgArgs instance)
		{
			if(instance.arg == null)
				instance.arg = new List<MsgArg>();
			// The same list handling as the prefixed form, but bounded by the caller's length
			// instead of a prefix read from the stream.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static void Serialize(Stream stream, MsgArgs instance)
		{
			// A null or empty list writes zero bytes, and both read back as an empty list.
			if (instance.arg != null)
			{
				foreach (var item in instance.arg)
				{
					stream.WriteByte(10);
					// Each item needs its own length prefix, so it is built in a fresh scratch
					// stream and copied out using only the written length.
					using (var msLength = new MemoryStream())
					{
						MsgArg.Serialize(msLength, item);
						uint length = (uint)msLength.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(msLength.GetBuffer(), 0, (int)length);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(MsgArgs instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
