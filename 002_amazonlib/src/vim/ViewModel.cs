using System;
using System.Collections.Generic;
using System.IO;
using LitJson;

namespace vim
{
	/// <summary>A point or direction of the model (JSON: x, y, z).</summary>
	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public float LengthSquared()
		{
			return x * x + y * y + z * z;
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
		}
	}

	/// <summary>Where a camera stands and looks.</summary>
	public class CameraTransform
	{
		public enum CameraType
		{
			mono = 0,
			ortho = 1,
		}

		public CameraType type;
		public Vector3 position;
		public Vector3 forward;
		public Vector3 up;
		public float fov;
	}

	/// <summary>A section plane: points p with dot(normal, p) + dist &gt;= 0 stay.</summary>
	public class SPlane
	{
		public Vector3 normal;
		public float dist;
	}

	/// <summary>The section planes of a view.</summary>
	public class SSections
	{
		public List<SPlane> planes = new List<SPlane>();
	}

	/// <summary>Visibility of a layer group in a view (a tree: the root, its states).</summary>
	public class VisGroup
	{
		public enum GroupType
		{
			ROOT = 0,
			STATE = 1,
			Global = 2,
		}

		public enum Flags
		{
			VISIBLE_OPAQUE = 0,
			TRANSPARENT = 1,
			INVISIBLE = 2,
		}

		public string name;
		public GroupType type;
		public Flags flags;
		public List<VisGroup> childs;
	}

	/// <summary>A saved view of the model: camera, sections, visibility, and where it stands on a sheet.</summary>
	public class SViewPoint
	{
		public enum ViewType
		{
			view = 0,
			snapshot = 1,
		}

		public string guid;
		public string name;
		public ViewType viewType;
		public CameraTransform camera;
		public SSections sections;
		public VisGroup visibilityRoot;
		/// <summary>Changed by the user (not kept in step with the CAD document).</summary>
		public bool changedByUser;
		public int itemPosition;
		public bool walkMode;
		public float cameraHeight;
		public string sheetGuid;
		public string sheetViewPortId;
		public Vector3 sheetPosition;
		public string owningSourceId;

		/// <summary>The view as JSON (the notifier and the cache carry it so).</summary>
		public static byte[] SerializeToBytes(SViewPoint vp)
		{
			return System.Text.Encoding.UTF8.GetBytes(JsonMapper.ToJson(vp));
		}

		public static SViewPoint Deserialize(byte[] data)
		{
			return JsonMapper.ToObject<SViewPoint>(System.Text.Encoding.UTF8.GetString(data));
		}

		public static SViewPoint Deserialize(Stream stream)
		{
			using (var reader = new StreamReader(stream))
				return JsonMapper.ToObject<SViewPoint>(reader.ReadToEnd());
		}

		/// <summary>Reads a view written length-delimited (after an operation) into vp.</summary>
		public static SViewPoint DeserializeLengthDelimited(Stream stream, SViewPoint vp)
		{
			var read = Deserialize(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream));
			foreach (var f in typeof(SViewPoint).GetFields())
				f.SetValue(vp, f.GetValue(read));
			return vp;
		}

		public static void SerializeLengthDelimited(Stream stream, SViewPoint vp)
		{
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, SerializeToBytes(vp));
		}
	}

	/// <summary>A viewport of a sheet: which view of the model it shows, its box and crop.</summary>
	public class SViewPort
	{
		public string Id;
		public string viewGuid;
		public Vector3 boxMin;
		public Vector3 boxMax;
		public BoundingBox_d cropBox;
		public float cropBoxScale = 1f;
	}

	/// <summary>A sheet of a CAD document (its image is tiled): id, name, number, outline and viewports.</summary>
	public class SSheet
	{
		public const string SHEETS_DESC_FILE = "sheets.desc";
		public const string IMAGE_EXT = ".png";

		public int id;
		public string guid;
		public string name;
		public string number;
		public string owningSourceId;
		public BoundingBox_d outline;
		public List<SViewPort> viewPorts = new List<SViewPort>();

		public string GetName()
		{
			return string.IsNullOrEmpty(number) ? name : number + " - " + name;
		}

		internal static void Write(Stream s, SSheet sheet)
		{
			Pb.Bytes(s, 1, System.Text.Encoding.UTF8.GetBytes(JsonMapper.ToJson(sheet)));
		}

		internal static SSheet Read(byte[] buf)
		{
			SSheet sheet = null;
			Pb.Read(buf, (f, w, st) =>
			{
				if (f != 1) return false;
				sheet = JsonMapper.ToObject<SSheet>(Pb.ReadString(st));
				return true;
			});
			return sheet ?? new SSheet();
		}
	}

	/// <summary>A CAD document that sheets belong to, with its placement in the model.</summary>
	public class SSheetDocument
	{
		public string id;
		public string name;
		public Transform_d transform;
	}

	/// <summary>A box (double precision): its corners, in the frame its placement gives (null: the model's).</summary>
	public class BoundingBox_d
	{
		public Vector3d minPt;
		public Vector3d maxPt;
		public Transform_d transform;
	}

	/// <summary>A placement (double precision): translation, rotation (3x3, rows) and scale.</summary>
	public partial class Transform_d
	{
		public double[] position = new double[3];
		public double[] rotation = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
		public double scale = 1;
	}

	/// <summary>The sheets of a project as a tree of named nodes (the sheets description file, JSON).</summary>
	public class SSheets
	{
		public int id;
		public string guid;
		public string nodeName;
		public string owningSourceId;
		public DateTime dateModifiedUTC;
		/// <summary>As the cloud has it (not changed here since).</summary>
		public bool synced;
		public List<SSheetDocument> documents = new List<SSheetDocument>();
		public List<SSheets> nodes = new List<SSheets>();
		public List<SSheet> sheets = new List<SSheet>();

		public static SSheets Deserialize(Stream stream)
		{
			using (var reader = new StreamReader(stream))
				return JsonMapper.ToObject<SSheets>(reader.ReadToEnd());
		}

		public static void Serialize(Stream stream, SSheets sheets)
		{
			var writer = new StreamWriter(stream);
			writer.Write(JsonMapper.ToJson(sheets));
			writer.Flush();
		}
	}

	/// <summary>A sheet's image cut in tiles, level by level (mip 0 is the finest): tile ids by row.</summary>
	public class TiledImage
	{
		public class Row
		{
			public List<string> tileId = new List<string>();
		}

		public class Mip
		{
			public List<Row> row = new List<Row>();
		}

		public string Name;
		public int width;
		public int height;
		public int tileSize;
		public int borderSize;
		public List<Mip> mip = new List<Mip>();
		/// <summary>Folder the tiles are kept in.</summary>
		public string folder;

		/// <summary>Reads a tile's image on a worker thread: answer(stream), null when it is not there.</summary>
		public IAsyncResult RequestTile(string tileId, Action<Stream> answer)
		{
			string path = Path.Combine(folder ?? string.Empty, tileId + SSheet.IMAGE_EXT);
			return System.Threading.Tasks.Task.Run(() =>
			{
				using (var s = File.Exists(path) ? File.OpenRead(path) : null)
					answer(s);
			});
		}

		public void Close()
		{
			mip.Clear();
		}
	}
}
