/*
 * Adds a model-revision payload to MsgArg as field 8 and defines its two message types with
 * protobuf encoders and decoders. The outer message holds the file path and a nested MsgRev, which
 * is encoded through MsgRev.Serialize and decoded from the nested bytes by MsgRev.Deserialize.
 * DeserializeLengthDelimited reads a length prefix and the bytes after it, then decodes them.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	// A model revision a CAD app sends to the GUI for import (field 8 of MsgArg): the exported file and
	// the revision's preview and transfer figures.
	public partial class MsgArg
	{
		public MsgBelbevikProjectRev asBelbevikProjectRev { get; set; }

		/// <summary>
		/// The key is (8 &lt;&lt; 3) | 2 = 66: field 8, wire type 2.
		/// </summary>
		internal const int BelbevikProjectRevKey = 66; // field 8, length-delimited

		static void SerializeBelbevikProjectRev(Stream stream, MsgArg instance)
		{
			vim.Pb.Message(stream, 8, instance.asBelbevikProjectRev, MsgBelbevikProjectRev.Serialize);
		}
	}

	public class MsgBelbevikProjectRev
	{
		public string filePath { get; set; }
		public MsgRev rev { get; set; }

		public class MsgRev
		{
			public string previewSmall { get; set; }
			public long stream_id { get; set; }
			public long result_bytes { get; set; }
			public long shared_size { get; set; }
			public long original_bytes { get; set; }

			public static void Serialize(Stream s, MsgRev r)
			{
				vim.Pb.String(s, 1, r.previewSmall);
				vim.Pb.Long(s, 2, r.stream_id);
				vim.Pb.Long(s, 3, r.result_bytes);
				vim.Pb.Long(s, 4, r.shared_size);
				vim.Pb.Long(s, 5, r.original_bytes);
			}

			public static MsgRev Deserialize(byte[] buffer)
			{
				var r = new MsgRev();
				// The callback answers true for field numbers 1 to 5 it has read and false for any
				// other; a field that never appears keeps its default (null or 0).
				vim.Pb.Read(buffer, (field, wire, s) =>
				{
					switch (field)
					{
						case 1: r.previewSmall = vim.Pb.ReadString(s); return true;
						case 2: r.stream_id = vim.Pb.ReadLong(s); return true;
						case 3: r.result_bytes = vim.Pb.ReadLong(s); return true;
						case 4: r.shared_size = vim.Pb.ReadLong(s); return true;
						case 5: r.original_bytes = vim.Pb.ReadLong(s); return true;
					}
					return false;
				});
				return r;
			}
		}

		public static void Serialize(Stream s, MsgBelbevikProjectRev m)
		{
			vim.Pb.String(s, 1, m.filePath);
			vim.Pb.Message(s, 2, m.rev, MsgRev.Serialize);
		}

		public static MsgBelbevikProjectRev Deserialize(byte[] buffer)
		{
			var m = new MsgBelbevikProjectRev();
			vim.Pb.Read(buffer, (field, wire, s) =>
			{
				switch (field)
				{
					case 1: m.filePath = vim.Pb.ReadString(s); return true;
					// The nested message comes as a byte block, which MsgRev.Deserialize decodes;
					// without field 2, rev stays null.
					case 2: m.rev = MsgRev.Deserialize(vim.Pb.ReadBytes(s)); return true;
				}
				return false;
			});
			return m;
		}

		public static MsgBelbevikProjectRev DeserializeLengthDelimited(Stream stream)
		{
			// ProtocolParser.ReadBytes reads a varint length and then that many bytes, so the
			// stream is left just past this message.
			return Deserialize(ProtocolParser.ReadBytes(stream));
		}
	}
}
