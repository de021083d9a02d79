/*
 * Extension helpers that convert scene math types, colors, id arrays and dictionaries to and from
 * text separated by spaces or soft hyphens. Floats use the invariant culture, so strings written
 * by the toString helpers parse back through the toVector and toMatrix readers. The class also
 * formats byte counts for display and writes a chunk's hash to a JSON writer, computing it through
 * Hash when it is not yet set. Some methods build their output in static StringBuilders shared by
 * all callers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using LitJson;
using vib;
using vib.scene;
using Matrix3x3 = vib.Matrix3x3;
using Vector2 = vib.Vector2;
using Vector3 = vib.Vector3;
using Vector4 = vib.Vector4;

namespace amazon.lib
{
  public static class Extensions
  {
    internal static object tmpBufLock = new object();
    /// <summary>
    /// A static 64 KB buffer shared process-wide, with tmpBufLock as its companion lock object.
    /// </summary>
    internal static byte[] tmpReadBuf = new byte[65536];

    /// <summary>
    /// Captures a run of digits bordered by whitespace or a quote into the group named id.
    /// </summary>
    private static Regex chunkIdRegex = new Regex(@"[\s|""](?<id>\d+)[""|\s]", RegexOptions.CultureInvariant);

		private static char[] trimChars = new char[] { '"', ',', ' ', '\t' };

    /// <summary>
    /// Trims quotes, commas, spaces and tabs from both ends before parsing, so "\"42\"," yields 42.
    /// On failure it returns false and id stays 0.
    /// </summary>
    public static bool tryParse(this string input, out ulong id)
    {
      id = 0;
      input = input.Trim(trimChars);
      if (!ulong.TryParse(input, out id)) return false;

      return true;
    }

    public static Vector2 toVector2(this string value)
    {
      // A component needs exactly 2 tokens; any other count leaves the zero vector. A token that
      // fails to parse leaves its component at 0, since TryParse writes 0 on failure.
      var vec = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      var vec3 = new Vector2();
      if (vec.Length == 2)
      {
        float.TryParse(vec[0], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out vec3.x);
        float.TryParse(vec[1], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out vec3.y);
      }
      return vec3;
    }

    public static Vector3 toVector3(this string value)
    {
			var vec = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var vec3 = new Vector3();
			if (vec.Length == 3)
			{
				float.TryParse(vec[0], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out vec3.x);
				float.TryParse(vec[1], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out vec3.y);
				float.TryParse(vec[2], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out vec3.z);
			}
			return vec3;
    }

    public static Matrix3x3 toMatrix3x3(this string value)
    {
      var vec = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      var mat = new Matrix3x3();
      // Tokens fill the matrix row by row, _11 through _33. Any count other than 9 yields the
      // identity matrix instead of zeros.
      if (vec.Length == 9)
      {
        float.TryParse(vec[0], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._11);
        float.TryParse(vec[1], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._12);
        float.TryParse(vec[2], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._13);
        float.TryParse(vec[3], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._21);
        float.TryParse(vec[4], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._22);
        float.TryParse(vec[5], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._23);
        float.TryParse(vec[6], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._31);
        float.TryParse(vec[7], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._32);
        float.TryParse(vec[8], System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out mat._33);
      }
      else
      {
        mat._11 = mat._22 = mat._33 = 1;
      }
      return mat;
    }

    /// <summary>
    /// Reads alternating keys and values, so ["a","1","b","2"] gives a=1 and b=2. The length must
    /// be even: with an odd length, the value index for the last key is past the end and throws.
    /// </summary>
    public static NameValueCollection toNameValueCollection(this string[] value)
    {
      var collection = new NameValueCollection(value.Length / 2);
      for (var i = 0; i < value.Length; i += 2)
      {
        collection.Add(value[i], value[i + 1]);
      }
      return collection;
    }

    public static string toString(this Vector2 v)
    {
      var sb = new System.Text.StringBuilder(64);
      sb.Append(v.x.toString());
      sb.Append(" ");
      sb.Append(v.y.toString());
      return sb.ToString();
    }

    public static string toString(this Vector3 v)
    {
      var sb = new System.Text.StringBuilder(64);
      sb.Append(v.x.toString());
      sb.Append(" ");
      sb.Append(v.y.toString());
      sb.Append(" ");
      sb.Append(v.z.toString());
      return sb.ToString();
    }

    /// <summary>
    /// Appends to the builder it is given and returns that builder's whole contents, including any
    /// text that was already in it.
    /// </summary>
    public static string toString(this Vector4 v, System.Text.StringBuilder str = null)
    {
      if (str == null) str = new System.Text.StringBuilder(64);

      str.Append(v.x.toString());
      str.Append(" ");
      str.Append(v.y.toString());
      str.Append(" ");
      str.Append(v.z.toString());
      str.Append(" ");
      str.Append(v.w.toString());
      return str.ToString();
    }

    public static string toString(this float v)
    {
      // Nine significant digits let a float survive a round trip through text, and the invariant
      // culture always writes '.' as the decimal point.
      return v.ToString("g9", System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
    }

    public static string toString(this ulong[] arr)
    {
      if (arr.Length == 0)
        return "";

      // The capacity is only a starting size; the builder grows as needed.
      var sb = new System.Text.StringBuilder(arr.Length * 2); //approx.
      sb.Append(arr[0]);
      for (int i = 1; i < arr.Length; i++)
      {
        sb.Append(" ");
        sb.Append(arr[i]);
      }

      return sb.ToString();
    }

    public static string toString(this int[] arr)
    {
      if (arr.Length == 0)
        return "";

      var sb = new System.Text.StringBuilder(arr.Length * 2);
      sb.Append(arr[0]);
      for (int i = 1; i < arr.Length; i++)
      {
        sb.Append(" ");
        sb.Append(arr[i]);
      }

      return sb.ToString();
    }

    public static string toString(this Color value)
    {
      var str = new System.Text.StringBuilder(64);
      str.Append(value.r.toString());
      str.Append(' ');
      str.Append(value.g.toString());
      str.Append(' ');
      str.Append(value.b.toString());
      str.Append(' ');
      str.Append(value.a.toString());
      return str.ToString();
    }

    /// <summary>
    /// Each color gives four floats, so n colors become a flat list of 4n space-separated numbers.
    /// </summary>
    public static string toString(this Color[] arr)
    {
      if (arr.Length == 0)
        return "";

      var sb = new System.Text.StringBuilder(arr.Length * 2);
      sb.Append(arr[0].toString());
      for (int i = 1; i < arr.Length; i++)
      {
        sb.Append(" ");
        sb.Append(arr[i].toString());
      }

      return sb.ToString();
    }

    public static string toString(this Matrix3x3 v)
    {
      var sb = new System.Text.StringBuilder(128);
      sb.Append(v._11.toString());
      sb.Append(" ");
      sb.Append(v._12.toString());
      sb.Append(" ");
      sb.Append(v._13.toString());
      sb.Append(" ");
      sb.Append(v._21.toString());
      sb.Append(" ");
      sb.Append(v._22.toString());
      sb.Append(" ");
      sb.Append(v._23.toString());
      sb.Append(" ");
      sb.Append(v._31.toString());
      sb.Append(" ");
      sb.Append(v._32.toString());
      sb.Append(" ");
      sb.Append(v._33.toString());
      return sb.ToString();
    }

    /// <summary>
    /// Chosen as a separator because it is unlikely to appear inside keys or values.
    /// </summary>
    internal const char dictDelimeter = '\u00AD';

    //soft hyphen delimeter x32 (stackoverflow)
    public static string toString(this IDictionary<string, string> v)
    {
      var sb = new System.Text.StringBuilder(v.Count * 32);
      foreach (var item in v)
      {
        sb.Append(item.Key);
        sb.Append(dictDelimeter);
        sb.Append(item.Value);
        sb.Append(dictDelimeter);
      }
      return sb.ToString();
    }

    public static string toString(this HashSet<ulong> v)
    {
      var sb = new System.Text.StringBuilder(v.Count * 20);
      foreach (var item in v)
      {
        sb.Append(item.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(dictDelimeter);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Always returns true. Empty pieces are dropped and entries that do not parse as ulong are
    /// skipped silently.
    /// </summary>
    public static bool tryParse(this string s, out HashSet<ulong> v)
    {
      v = new HashSet<ulong>(UInt64Comparer.Instance);
      var vals = s.Split(new[] { dictDelimeter }, StringSplitOptions.RemoveEmptyEntries);
      ulong n;
      foreach (var item in vals)
      {
        if (ulong.TryParse(item, out n)) v.Add(n);
      }
      return true;
    }

    /// <summary>
    /// Strings are hashed as UTF-8. Any other data is tried as byte[]; anything else becomes null
    /// and hashes to 0.
    /// </summary>
    internal static ulong getHash(object data)
    {
      string s = data as string;
      if (s != null) return Hash.Long(s);
      return Hash.Long(data as byte[]);
    }

    static System.Text.StringBuilder sb = new System.Text.StringBuilder();
    static System.Text.StringBuilder sb2 = new System.Text.StringBuilder();
    static System.Text.StringBuilder sb1 = new System.Text.StringBuilder();

    /// <summary>
    /// Sizes below 10 KB show a fraction, for example 512 gives "0.5 KB". Below 1 MB whole
    /// kilobytes are shown, so 500000 gives "488 KB". Below 100 MB a space groups the thousands, so
    /// 5000000 gives "4 882 KB". From 100 MB up whole megabytes are shown.
    /// </summary>
    public static string ToSizeString(this long n)
    {
      lock (sb2)
      {
        sb2.Length = 0;
        if (n < 10 * 1024)
        {
          // Multiplying by 1f forces float division so the fraction is kept; "g3" keeps three
          // significant digits in the current culture.
          sb2.Append((1f * n / 1024).ToString("g3", System.Globalization.CultureInfo.CurrentCulture));
          sb2.Append(" KB");
        }
        else if (n < 1024 * 1024)
        {
          sb2.Append(n / 1024);
          sb2.Append(" KB");
        }
        else if (n < 100 * 1024 * 1024)
        {
          sb2.Append(n / 1024);
          // Inserts the space before the last three digits. This branch starts at 1024 KB, so
          // there are always at least four digits and the index is never negative.
          sb2.Insert(sb2.Length - 3, ' ');
          sb2.Append(" KB");
        }
        else
        {
          sb2.Append(n / 1024 / 1024);
          sb2.Append(" MB");
        }
      }
      return sb2.ToString();
    }

    public static void writeChunk(this JsonWriter writer, vib.scene.Chunk chunk) 
    {
      sb1.Length = 0; 
      // The hash is computed on first write and cached on the chunk. Data that hashes to 0 is
      // recomputed each time. The hash is written as a JSON string rather than a number.
      if (chunk.Hash == 0) chunk.Hash = getHash(chunk.Data);
		sb1.Append(chunk.Hash);
		writer.Write(sb1.ToString());
    }
	}

}
