/*
 * Holds an ordered list of ObjItem key/value pairs as repeated protocol-buffers field 1 with
 * nested length-delimited messages, and can turn that list into a dictionary. Each item is read by
 * ObjItem.DeserializeLengthDelimited and written through a scratch buffer, so the item's length
 * precedes its bytes. The three readers differ only in where they stop, and all of them append to
 * the existing list. Obj refers to this type for its field 3, so lists and values can nest to any
 * depth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class ObjItemList
	{

		public List<ObjItem> items { get; set; }
		/// <summary>
		/// Returns null when items is null. Dictionary.Add throws ArgumentException on a repeated
		/// key, so a list decoded with two items sharing a key cannot be converted. Items with a
		/// null obj become null values.
		/// </summary>
		public Dictionary<int, Obj> toDictionary()
		{
			if (items == null)
				return null;
			
			var map = new Dictionary<int, Obj>(items.Count); 
			foreach(var pair in this.items) {
				map.Add(pair.key, pair.obj);
			}
			return map; 
		}

		/// <summary>
		/// Starts with an empty list rather than null. Empty and null serialize the same, but
		/// toDictionary returns an empty map instead of null.
		/// </summary>
		public static ObjItemList New() {
		    return new ObjItemList { items = new List<ObjItem>() };
		}

        public static ObjItemList Deserialize(Stream stream)
        {
		    var instance = new ObjItemList();
		    Deserialize(stream, instance);
		    return instance;
        }
        public static ObjItemList DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjItemList();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static ObjItemList DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjItemList();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static ObjItemList Deserialize(byte[] buffer)
        {
            var instance = new ObjItemList();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static ObjItemList Deserialize(byte[] buffer, ObjItemList instance)
        {
			using (var ms = new MemoryStream(buffer))
			    return Deserialize(ms, instance);
        }


        /// <summary>
        /// Each occurrence of field 1 becomes a new ObjItem, and items are never merged. Reading
        /// into an instance that already has items appends to them.
        /// </summary>
        public static ObjItemList Deserialize(Stream stream, ObjItemList instance)
        {
            if(instance.items == null)
                instance.items = new List<ObjItem>();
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
					// 10 is field 1 with wire type 2. The item reader consumes its own length
					// prefix, so the position moves past the whole item.
					case 10:
						instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
						continue;
				}
			}
			
			return instance;
        }
	

        public static ObjItemList DeserializeLengthDelimited(Stream stream, ObjItemList instance)
        {
            if(instance.items == null)
                instance.items = new List<ObjItem>();
			// The limit is the prefix value plus the position after the prefix. For example,
			// prefix 4 read at position 0 bounds the items to positions 1 through 4.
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
					case 10:
						instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
						continue;
				}
			}
		
			
			return instance;
        }


        public static ObjItemList DeserializeLength(Stream stream, int length, ObjItemList instance)
        {
            if(instance.items == null)
                instance.items = new List<ObjItem>();
			// The caller gives the byte count directly, so no prefix is read before the items.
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
						instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
						continue;
				}
			}
		
			
			return instance;
        }

	
		/// <summary>
		/// One key byte and one length prefix go before each item. For example, a list holding
		/// ObjItem(1, null) is written as 0A 02 08 01. A null or empty list writes nothing.
		/// </summary>
		public static void Serialize(Stream stream, ObjItemList instance)
        {
            if(instance.items != null)
            {
                foreach (var items in instance.items)
                {
                    stream.WriteByte(10);
			using (var ms = new MemoryStream())
			{
				ObjItem.Serialize(ms, items);
				uint itemsKey = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, itemsKey);
				stream.Write(ms.GetBuffer(), 0, (int)itemsKey);
			}
                }
            }
		}
		/// <summary>
		/// Produces the list's fields without an outer length prefix, which is what Obj.Serialize
		/// adds when it nests a list under field 3.
		/// </summary>
		public static byte[] SerializeToBytes(ObjItemList instance)
        {
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}	
}
