/*
 * Tests the notifier's Msg frame codec at the byte level. A Msg whose args hold an already
 * serialized Obj tree is written and read back, then the Obj is decoded in a second step. A frame
 * led by fields the reader does not know must still yield its known fields. A frame cut short must
 * throw EndOfStreamException rather than return a partial Msg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Notifier.protocol;
using Xunit;

namespace Program.Tests.Protocol
{
	// The notifier client sends and receives Msg frames whose args carry an Obj (a tree of typed values).
	public class NotifierMessageTests
	{
		[Fact]
		public void MsgWithObjArgsSurvivesRoundTrip()
		{
			var obj = new Obj { asItemList = new ObjItemList { items = new List<ObjItem> {
				new ObjItem { key = 1, obj = new Obj { asString = "room 12 ü" } },
				new ObjItem { key = 2, obj = new Obj { asInt = new ObjInt(-7) } },
				new ObjItem { key = 300, obj = new Obj { asFloat = new ObjFloat { val = 1.25f }, asBool = new ObjBool { val = true } } },
			} } };
			// args holds the Obj as bytes, so the Msg codec treats it as opaque and
			// Obj.Deserialize is applied separately below.
			var msg = new Msg { operation = new ObjInt(230), returnCode = new ObjInt(0), actorId = new ObjInt(-1), args = Obj.SerializeToBytes(obj) };

			var read = Msg.Deserialize(Msg.SerializeToBytes(msg));

			Assert.Equal(230, read.operation.val);
			Assert.Equal(0, read.returnCode.val);
			// eventCode was never set, so it must read back as null rather than as a zero value.
			Assert.Null(read.eventCode);
			Assert.Equal(-1, read.actorId.val);
			var items = Obj.Deserialize(read.args).asItemList.items;
			// The keys include 300, which needs more than one byte as a varint, alongside the
			// single-byte keys 1 and 2.
			Assert.Equal(new[] { 1, 2, 300 }, items.ConvertAll(i => i.key));
			Assert.Equal("room 12 ü", items[0].obj.asString);
			Assert.Equal(-7, items[1].obj.asInt.val);
			Assert.Equal(1.25f, items[2].obj.asFloat.val);
			Assert.True(items[2].obj.asBool.val);
		}

		[Fact]
		public void FieldsOfANewerProtocolAreSkipped()
		{
			// The unknown fields cover the varint, length-delimited and fixed32 wire types, and
			// field 7 appears twice, so the reader must skip each one by its own wire type and
			// length.
			var ms = new MemoryStream();
			ms.WriteByte(0xA0); ms.WriteByte(0x01); ms.WriteByte(0x96); ms.WriteByte(0x01);   // key 160 (field 20, varint): 150
			ms.WriteByte(7 << 3 | 2); ms.WriteByte(3); ms.Write(new byte[] { 1, 2, 3 }, 0, 3);  // field 7, 3 bytes
			ms.WriteByte(7 << 3 | 5); ms.Write(new byte[4], 0, 4);                              // field 7, fixed32
			// The known fields come after the unknown ones, so eventCode and args are read
			// correctly only if every unknown field was skipped by its exact length.
			var known = Msg.SerializeToBytes(new Msg { eventCode = new ObjInt(5), args = new byte[] { 9 } });
			ms.Write(known, 0, known.Length);

			var read = Msg.Deserialize(ms.ToArray());

			Assert.Equal(5, read.eventCode.val);
			Assert.Equal(new byte[] { 9 }, read.args);
		}

		[Fact]
		public void TruncatedFrameIsRejected()
		{
			var bytes = Msg.SerializeToBytes(new Msg { actorId = new ObjInt(3), args = new byte[10] });
			// Three bytes fewer than were written leave the frame ending partway through a field.
			Array.Resize(ref bytes, bytes.Length - 3);

			Assert.Throws<EndOfStreamException>(() => Msg.Deserialize(bytes));
		}
	}
}
