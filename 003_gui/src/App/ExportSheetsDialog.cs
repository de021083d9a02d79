using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace BribeRo
{
	// The sheets step of the export wizard, shown by the CAD plugin (rpc "rpcRequestSheets") since only the CAD knows
	// its sheets: the GUI sends the export parameters, the user's avatar and whether the cloud is reachable; the plugin
	// sends the dialog back with the sheets chosen (export_params) and whether the user cancelled or went back.
	// Protocol buffers message: 1 export_params, 2 avatarUrl, 3 is_online, 4 is_cancel, 5 is_prev.
	public class ExportSheetsDialog
	{
		public ExportParams export_params;
		public string avatarUrl;
		public bool is_online;
		public bool is_cancel;
		public bool is_prev;

		public static byte[] SerializeToBytes(ExportSheetsDialog instance)
		{
			using (var stream = new MemoryStream())
			{
				if (instance.export_params != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, ExportParams.SerializeToBytes(instance.export_params));
				}
				if (instance.avatarUrl != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, instance.avatarUrl);
				}
				stream.WriteByte(24);
				ProtocolParser.WriteBool(stream, instance.is_online);
				stream.WriteByte(32);
				ProtocolParser.WriteBool(stream, instance.is_cancel);
				stream.WriteByte(40);
				ProtocolParser.WriteBool(stream, instance.is_prev);
				return stream.ToArray();
			}
		}

		public static ExportSheetsDialog Deserialize(byte[] buffer)
		{
			var instance = new ExportSheetsDialog();
			using (var stream = new MemoryStream(buffer))
			{
				int keyByte;
				while ((keyByte = stream.ReadByte()) != -1)
				{
					switch (keyByte)
					{
						case 10:
							instance.export_params = ExportParams.Deserialize(ProtocolParser.ReadBytes(stream));
							break;
						case 18:
							instance.avatarUrl = ProtocolParser.ReadString(stream);
							break;
						case 24:
							instance.is_online = ProtocolParser.ReadBool(stream);
							break;
						case 32:
							instance.is_cancel = ProtocolParser.ReadBool(stream);
							break;
						case 40:
							instance.is_prev = ProtocolParser.ReadBool(stream);
							break;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
			}
			return instance;
		}
	}
}
