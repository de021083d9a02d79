/*
 * Defines the byte messages passed between the export GUI, the CAD plugins and the viewer, each
 * with a static SerializeToBytes/Deserialize pair. Most types go through Json<T>, which maps
 * public fields by name with LitJson and encodes the text as UTF-8, so both ends must agree on
 * field names. SMarkerApi and SMarkerOperations build their JSON by hand so that markers and
 * operations use their own serializers. ExportResult reuses ResultInfo's byte form and rewraps the
 * result.
 */
using System.Collections.Generic;
using System.Text;
using LitJson;

namespace vim
{
	/// <summary>The messages the export GUI, the CAD plugins and the viewer exchange on the RPC link (JSON).</summary>
	internal static class Json<T>
	{
		/// <summary>
		/// ToBytes and FromBytes both use UTF-8, so the bytes round-trip; renaming a public field
		/// breaks readers on the other end.
		/// </summary>
		public static byte[] ToBytes(T value) { return Encoding.UTF8.GetBytes(JsonMapper.ToJson(value)); }
		public static T FromBytes(byte[] data) { return JsonMapper.ToObject<T>(Encoding.UTF8.GetString(data)); }
	}

	/// <summary>What a CAD export makes: the 3D model, its render appearance, sheets (by number or name) and views.</summary>
	public class ExportParams
	{
		/// <summary>
		/// A new ExportParams asks for the 3D model only, and its sheet lists start empty rather
		/// than null, so callers can add to them directly.
		/// </summary>
		public bool model3d = true;
		public bool render_appearance;
		public bool sheets;
		public bool views;
		public List<int> int_sheets = new List<int>();
		public List<string> string_sheets = new List<string>();
		/// <summary>The view a scheduled (night) export uses.</summary>
		public string night_view;

		public static byte[] SerializeToBytes(ExportParams p) { return Json<ExportParams>.ToBytes(p); }
		public static ExportParams Deserialize(byte[] data) { return Json<ExportParams>.FromBytes(data); }
	}

	/// <summary>A project's reference as the apps pass it (cloud id and project file).</summary>
	public class SProjectRef
	{
		public string bucketName;
		public string filePath;
	}

	/// <summary>An export (or import) of a CAD document into a project: what, where, and its answer (res, error_message).</summary>
	public partial class ExportArgs
	{
		public string project_folder_name;
		public string bucket_name;
		public int project_revision_id;
		public int document_cad_id;
		public ExportParams export_params;
		public bool only_selected;
		public bool is_night;
		public SProjectRef projectRef;

		public int res;
		public string error_message;

		public static byte[] SerializeToBytes(ExportArgs a) { return Json<ExportArgs>.ToBytes(a); }
		public static ExportArgs Deserialize(byte[] data) { return Json<ExportArgs>.FromBytes(data); }
	}

	/// <summary>The result of a CAD export (a ResultInfo as the RPC link carries it).</summary>
	public class ExportResult : amazon.lib.ResultInfo
	{
		public ExportResult(amazon.lib.Result res, string info)
			: base(res, info)
		{
		}

		/// <summary>
		/// The new keyword hides the base Deserialize so that callers get an ExportResult. It
		/// decodes with ResultInfo's own format and copies res and info into a fresh object, so the
		/// byte layout stays the base class's.
		/// </summary>
		public static new ExportResult Deserialize(byte[] data)
		{
			var r = amazon.lib.ResultInfo.Deserialize(data);
			return new ExportResult(r.res, r.info);
		}
	}

	/// <summary>A CAD document linked to a project for scheduled ("night") imports: which document, how, and when
	/// (days_of_week: bit n the DayOfWeek n, bit 0 Sunday ... bit 6 Saturday, 0x80 active; time_of_day: ticks since midnight).</summary>
	public class ImportLocalLocation
	{
		public int cad_host_app_id;
		public string cad_id;
		public string cad_file_path;
		public ExportParams export_params;
		public int days_of_week;
		public long time_of_day;
		public bool commit;

		public static byte[] SerializeToBytes(ImportLocalLocation l) { return Json<ImportLocalLocation>.ToBytes(l); }
		public static ImportLocalLocation Deserialize(byte[] data) { return Json<ImportLocalLocation>.FromBytes(data); }
	}

	/// <summary>A clash test of a CAD document (its clashes come as markers).</summary>
	public class ClashTest
	{
		public string name;
	}

	/// <summary>An issues request between the GUI, a CAD plugin and the viewer: markers, clash tests, and arguments.</summary>
	public class SMarkerApi
	{
		/// <summary>
		/// The code travels as its int value, so reordering or inserting members changes the
		/// meaning of messages already sent or stored.
		/// </summary>
		public enum Code
		{
			ClashListRqs,
			get_clashes_preview,
			execute_messurements,
			cache_write,
		}

		public Code code;
		public List<SMarker> markers = new List<SMarker>();
		public List<ClashTest> clash_tests = new List<ClashTest>();
		public bool small;
		public int result;
		public string arg_string;
		public long arg_file_size;
		public int revision_id;

		/// <summary>
		/// Each marker goes through SMarker.ToJson and is parsed back into a JsonData node, so it
		/// nests as an object rather than a quoted string. The clash tests are mapped by LitJson
		/// and nested the same way.
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerApi a)
		{
			var o = new JsonData();
			o["code"] = (int)a.code;
			o["small"] = a.small;
			o["result"] = a.result;
			o["arg_string"] = a.arg_string;
			o["arg_file_size"] = a.arg_file_size;
			o["revision_id"] = a.revision_id;
			var m = new JsonData();
			m.SetJsonType(JsonType.Array);
			foreach (var marker in a.markers) m.Add(JsonMapper.ToObject(SMarker.ToJson(marker, true, true)));
			o["markers"] = m;
			o["clash_tests"] = JsonMapper.ToObject(JsonMapper.ToJson(a.clash_tests));
			return Encoding.UTF8.GetBytes(o.ToJson());
		}

		public static SMarkerApi Deserialize(byte[] data)
		{
			var o = JsonMapper.ToObject(Encoding.UTF8.GetString(data));
			var a = new SMarkerApi
			{
				code = (Code)(int)o["code"],
				small = (bool)o["small"],
				result = (int)o["result"],
				arg_string = o["arg_string"] == null ? null : (string)o["arg_string"],
				arg_file_size = (long)o["arg_file_size"],
				revision_id = (int)o["revision_id"],
			};
			a.markers = SMarker.ListFromJson(o["markers"]);
			a.clash_tests = JsonMapper.ToObject<List<ClashTest>>(o["clash_tests"].ToJson());
			return a;
		}
	}

	/// <summary>A batch of issue operations (clashes imported into the viewer).</summary>
	public class SMarkerOperations
	{
		public List<SMarkerOperation> operations = new List<SMarkerOperation>();

		/// <summary>
		/// The result is a JSON array of strings, each string one operation's own serialized bytes
		/// decoded as UTF-8, so every operation is encoded twice. Operation order is kept.
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerOperations ops)
		{
			var arr = new JsonData();
			arr.SetJsonType(JsonType.Array);
			foreach (var op in ops.operations)
				arr.Add(Encoding.UTF8.GetString(SMarkerOperation.SerializeToBytes(op)));
			return Encoding.UTF8.GetBytes(arr.ToJson());
		}

		/// <summary>
		/// Reverses SerializeToBytes element by element, and an empty array gives an empty
		/// operations list.
		/// </summary>
		public static SMarkerOperations Deserialize(byte[] data)
		{
			var ops = new SMarkerOperations();
			foreach (JsonData s in JsonMapper.ToObject(Encoding.UTF8.GetString(data)))
				ops.operations.Add(SMarkerOperation.Deserialize(Encoding.UTF8.GetBytes((string)s)));
			return ops;
		}
	}
}
