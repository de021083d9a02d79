/*
 * Computes 64-bit and 32-bit hashes of strings, primitive arrays, memory streams, files and
 * streams by passing their bytes through a table-driven rolling function. Every public entry turns
 * its input into bytes: UTF-8 for strings, and the raw in-memory layout for numeric arrays. It
 * then hands them to encode, which carries a running state through each byte. The state after a
 * prefix fully decides how the rest is absorbed, so hashing in pieces gives the same value as one
 * pass, as long as each result is passed in as the next seed. file and stream rely on this to hash
 * through a 16 KB buffer. The 32-bit form repeats the steps of the low half of the 64-bit form.
 */
#region

using System;
using System.IO;
using System.Text;
using LitJson;

#endregion

namespace amazon.lib
{
  public static class Hash
  {
    #region Primitives

    /// <summary>
    /// Null and empty strings both return 0, the seed, because incLong stops before encoding.
    /// </summary>
    public static ulong Long(string obj)
    {
      return incLong(0, obj);
    }

    /// <summary>
    /// Equals the low 32 bits of Long for the same string: both start from 0, and the low lane of
    /// the 64-bit encode uses the same table and steps as the 32-bit one.
    /// </summary>
    public static uint Int(string obj)
    {
      return incInt(0, obj);
    }

    public static ulong Long(byte[] obj)
    {
      if (obj == null) return 0;
      return encode(0ul, obj);
    }

    public static uint Int(byte[] obj)
    {
      if (obj == null) return 0;
      return encode(0u, obj);
    }

    /// <summary>
    /// Hashes the array's raw bytes, two per element, in the host's byte order, so the same values
    /// can hash differently on little- and big-endian machines.
    /// </summary>
    public static ulong Long(short[] obj)
    {
      if (obj == null) return 0;
      return incLong(0, obj);
    }

    public static uint Int(short[] obj)
    {
      if (obj == null) return 0;
      return incInt(0, obj);
    }

    public static ulong Long(int[] obj)
    {
      if (obj == null) return 0;
      return incLong(0, obj);
    }

    public static uint Int(int[] obj)
    {
      if (obj == null) return 0;
      return incInt(0, obj);
    }

    public static ulong Long(long[] obj)
    {
      if (obj == null) return 0;
      return incLong(0, obj);
    }

    public static uint Int(long[] obj)
    {
      if (obj == null) return 0;
      return incInt(0, obj);
    }

    public static ulong Long(float[] obj)
    {
      if (obj == null) return 0;
      return incLong(0, obj);
    }

    public static uint Int(float[] obj)
    {
      if (obj == null) return 0;
      return incInt(0, obj);
    }

    public static ulong Long(double[] obj)
    {
      if (obj == null) return 0;
      return incLong(0, obj);
    }

    public static uint Int(double[] obj)
    {
      if (obj == null) return 0;
      return incInt(0, obj);
    }

    /// <summary>
    /// ToArray copies the whole buffer regardless of Position. An empty stream fails checkRange and
    /// returns the seed 0.
    /// </summary>
    public static ulong Long(MemoryStream stream)
    {
      if (stream == null) return 0;
      var arr = stream.ToArray();
      if (arr == null) return 0;
      return incLong(0, arr, (int)stream.Length);
    }

		/// <summary>
		/// Continues the given hash with up to len bytes from the start of the file, or the whole
		/// file when len is -1. A caller may pass buff to reuse one buffer across calls. An empty
		/// file returns 0 rather than the seed. FileInfo.Length is read outside the try, so a
		/// missing file throws there whatever rethrow is.
		/// </summary>
		public static ulong file(ulong hash, string fileSystemFullName, int len = -1, byte[] buff = null, bool rethrow=false)
		{
			var fileInfo = new FileInfo(fileSystemFullName);
			long fileLength = fileInfo.Length;
			int bytesRead;
			if (fileLength == 0) return 0;
			long remaining = len == -1 ? fileLength : len;
			byte[] buf = buff ?? new byte[16384];

			try{
				using (var stream = new FileStream(fileSystemFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					while (remaining > 0)
					{
						bytesRead = buf.Length;
						// The last pass is clamped to what remains. For example, 20000 bytes take
						// one 16384-byte pass and then one of 3616 bytes.
						if (bytesRead > remaining) bytesRead = (int)remaining;
						stream.Read(buf, 0, bytesRead);
						// Chaining through incLong gives the same result as one pass, because
						// encode carries on from the state it is given.
						hash = incLong(hash, buf, bytesRead);
						remaining -= bytesRead;
					}
				};
				}catch(Exception ex) {
					// Failures are logged. Unless rethrow is set, the result is 0, the same value
					// an empty file yields.
					Log.Write(ex.ToString());
	   			if(rethrow) throw ex;
					return 0;
				}
			return hash;
    }

    /// <summary>
    /// Reads from the stream's current position to its end, folding each chunk into hash. Any
    /// exception returns 0 rather than a partial hash.
    /// </summary>
    public static ulong stream(ulong hash, Stream st, byte[] buff=null)
    {
      byte[] buf = buff ?? new byte[16384];
			try{
				// The loop ends when Read returns 0, which means end of stream.
				for (int r = st.Read(buf, 0, buf.Length); r > 0; r = st.Read(buf, 0, buf.Length))
				{
					hash = incLong(hash, buf, r);
				}
			}catch(Exception) {
	   			return 0;
			}
      return hash;
    }

    #endregion

    #region Increment

    /// <summary>
    /// Seeded overloads: each turns its value into bytes and continues from f, so calls can be
    /// chained across several values.
    /// </summary>
    static ulong incLong(ulong f, string obj)
    {
      if (string.IsNullOrEmpty(obj)) return f;
      var bytes = Encoding.UTF8.GetBytes(obj);
      return encode(f, bytes);
    }

    static uint incInt(uint f, string obj)
    {
      if (string.IsNullOrEmpty(obj)) return f;
      var bytes = Encoding.UTF8.GetBytes(obj);
      return encode(f, bytes);
    }

    static ulong incLong(ulong f, byte obj)
    {
      return encode(f, new byte[] { obj });
    }

    static uint incInt(uint f, byte obj)
    {
      return encode(f, new byte[] { obj });
    }

    static ulong incLong(ulong f, short obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static uint incInt(uint f, short obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static ulong incLong(ulong f, char obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static uint incInt(uint f, char obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static ulong incLong(ulong f, int obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static uint incInt(uint f, int obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static ulong incLong(uint f, long obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static uint incInt(uint f, long obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static ulong incLong(ulong f, float obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static uint incInt(uint f, float obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static ulong incLong(ulong f, Double obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static uint incInt(uint f, Double obj)
    {
      return encode(f, BitConverter.GetBytes(obj));
    }

    static ulong incLong(ulong f, byte[] obj)
    {
      if (obj == null) return f;
      return encode(f, obj);
    }

    /// <summary>
    /// Public so callers can hash a prefix of a buffer. A len beyond the array throws
    /// ArgumentOutOfRangeException, and an empty array returns f unchanged.
    /// </summary>
    public static ulong incLong(ulong f, byte[] obj, int len)
    {
      if (!checkRange(obj, len))
        return f;
      return encode(f, obj, len);
    }

    static uint incInt(uint f, byte[] obj)
    {
      if (obj == null) return f;
      return encode(f, obj);
    }

    static ulong incLong(ulong f, short[] obj)
    {
      if (obj == null) return f;
      // The byte count is the element count times the element size (2 here, 4 for int and float, 8
      // for long and double), since BlockCopy works in bytes.
      var length = obj.Length * 2;
      return encode(f, obj, length);
    }

    static uint incInt(uint f, short[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 2;
      return encode(f, obj, length);
    }

    static ulong incLong(ulong f, int[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 4;
      return encode(f, obj, length);
    }

    static uint incInt(uint f, int[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 4;
      return encode(f, obj, length);
    }

    static ulong incLong(ulong f, long[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 8;
      return encode(f, obj, length);
    }

    static uint incInt(uint f, long[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 8;
      return encode(f, obj, length);
    }

    static ulong incLong(ulong f, float[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 4;
      return encode(f, obj, length);
    }

    static uint incInt(uint f, float[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 4;
      return encode(f, obj, length);
    }

    static ulong incLong(ulong f, Double[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 8;
      return encode(f, obj, length);
    }

    static uint incInt(uint f, Double[] obj)
    {
      if (obj == null) return f;
      int length = obj.Length * 8;
      return encode(f, obj, length);
    }

    static bool checkRange<T>(T[] obj, int len)
    {
      return checkRange(obj, 0, len);
    }

    /// <summary>
    /// The bounds check runs before the empty check. An empty array with len 0 therefore returns
    /// false, but with len 1 it throws. A null array returns false before either check.
    /// </summary>
    static bool checkRange<T>(T[] obj, int ofs, int len)
    {
      if (obj == null) return false;
      var l = obj.Length;
      if ((ofs + len) > l) throw new ArgumentOutOfRangeException();
      if (l == 0) return false;
      return true;
    }

    /// <summary>
    /// Copies the primitive array into a byte buffer of exactly length bytes, so the byte-level
    /// encode can index it.
    /// </summary>
    static ulong encode<T>(ulong f, T[] obj, int length)
    {
      var data = new byte[length];
      // This works with value-types
      Buffer.BlockCopy(obj, 0, data, 0, length);

      return encode(f, data);
    }

    static uint encode<T>(uint f, T[] obj, int length)
    {
      var data = new byte[length];
      // This works with value-types
      Buffer.BlockCopy(obj, 0, data, 0, length);

      return encode(f, data);
    }

		#endregion

		#region Private stuff

    static ulong encode(ulong f0, byte[] data)
    {
      return encode(f0, data, data.Length);
    }

    /// <summary>
    /// Runs two independent 32-bit lanes over the same bytes. Each lane shifts the byte in at the
    /// bottom and XORs in a table entry chosen by the byte shifted out of the top. With seed 0 the
    /// first bytes only shift in, because index 0 selects entry 0, which is 0. For example, bytes
    /// {1, 2} give lo = hi = 0x0102 and a result of 0x0000010200000102. len is not checked against
    /// data.Length, so a larger len throws IndexOutOfRangeException.
    /// </summary>
    public static ulong encode(ulong f0, byte[] data, int len)
    {
      uint lo = (uint)(f0 & 0xFFFFFFFF);
      uint hi = (uint)((f0 >> 32) & 0xFFFFFFFF);
      for (int i = 0; i < len; i++)
      {
        uint value = data[i];
        // The top byte, 0 to 255, has to be read before the shift discards it; it picks the table
        // entry.
        uint index = lo >> 24;
        lo = (lo << 8) | value;
        lo ^= FPaTable[index];
        index = hi >> 24;
        hi = (hi << 8) | value;
        hi ^= FPbTable[index];
      }
      // lo becomes the low 32 bits of the result and hi the high 32.
      return lo | ((ulong)hi << 32);
    }

    static uint encode(uint f0, byte[] data)
    {
      return encode(f0, data, data.Length);
    }

    /// <summary>
    /// Uses the same steps and table as the lo lane of the 64-bit encode, which is why Int and the
    /// low half of Long agree when both start from 0.
    /// </summary>
    static uint encode(uint f0, byte[] data, int len)
    {
      uint fp = f0;
      for (int i = 0; i < len; i++)
      {
        uint value = data[i];
        uint index = fp >> 24;
        fp = (fp << 8) | value;
        fp ^= FPaTable[index];
      }
      return fp;
    }

		/// <summary>
		/// Holds 256 entries, one per possible top byte. Any change to a value changes every hash
		/// computed with it.
		/// </summary>
		static readonly uint[] FPaTable = {
        0, 595103070, 1190206140, 1703516130, 232928632, 781891622, 1259548612, 1751884442,
        951904174, 465857264, 2119040274, 1563783244, 895406806, 371613576, 1940899946, 1356285236,
        1903808348, 1375814146, 931714528, 351295678, 2090596900, 1608742778, 980082840, 420638150,
        1237657842, 1790813612, 255078990, 743227152, 1143414154, 1734316244, 47580982, 565086824,
        1660133048, 1099633638, 604144644, 125438298, 1863429056, 1281959582, 702591356, 177749026,
        1515157782, 2033710152, 482239402, 1070001908, 1470975086, 1960165680, 291264210, 841276300,
        327832036, 821222586, 1434143576, 1979958790, 510157980, 1024518594, 1486454304, 2078405502,
        725005898, 139344660, 1841802486, 1321148840, 651461426, 95161964, 1613076878, 1130173648,
        1721741358, 1172782448, 544123538, 51783628, 1803388246, 1208289288, 764190698, 250876596,
        1579374464, 2103171806, 416435516, 1001046114, 1405182712, 1891233702, 355498052, 910751002,
        400981874, 882831916, 1360487886, 1919936656, 436488714, 964478804, 1559580854, 2140003816,
        794466524, 203560322, 1772847712, 1255345982, 582528420, 29368570, 1682552600, 1194408518,
        74198678, 655664072, 1117598762, 1642445172, 160308206, 720803504, 1333723474, 1812433932,
        1020315960, 531121254, 2049037188, 1499029210, 825424960, 306868510, 2009327356, 1421568930,
        1964368330, 1450011796, 870644598, 278689320, 2029507762, 1536121324, 1040633358, 494814032,
        1302922852, 1859226426, 190323928, 673223046, 1078670108, 1664335426, 112863648, 633513214,
        1850207490, 1295999068, 683079614, 198081248, 1671813242, 1088247076, 626311878, 103567256,
        1459292844, 1971554290, 269094928, 863149390, 1528381396, 2019668618, 501753192, 1049667638,
        524165726, 1011265280, 1506752738, 2058859964, 316413734, 832871032, 1412238746, 2002092228,
        662881776, 83511470, 1634983756, 1108038162, 710996104, 152600022, 1821502004, 1340696426,
        213152698, 801963748, 1246062854, 1765663832, 22431426, 573492124, 1202150526, 1692389664,
        872977428, 393222474, 1928957608, 1367409654, 971678060, 445787186, 2132523984, 1550005902,
        2110635238, 1588933048, 993830490, 407120644, 1882163614, 1398211776, 920556322, 363208316,
        1165056840, 1711920662, 58737140, 553176234, 1217621552, 1810621294, 241333388, 756742610,
        148397356, 731959410, 1311328144, 1834076878, 87713876, 641918218, 1137406696, 1622409142,
        811907714, 320616412, 1989517374, 1441607008, 1032228858, 519963300, 2071434566, 1477384216,
        2040631920, 1524178734, 1062242508, 472384914, 1950590728, 1463495254, 850574772, 298463466,
        1092449758, 1650849920, 132935522, 613737020, 1291796646, 1871171064, 168712730, 695654212,
        1781253012, 1230196426, 752539944, 262296694, 1741289196, 1152482226, 557378640, 37773582,
        1385636922, 1911531876, 342244998, 924759000, 1601507650, 2081266716, 428084222, 989628064,
        458362056, 942309782, 1570969204, 2128321322, 380647856, 902345966, 1346446092, 1933160018,
        602860390, 9856568, 1696592346, 1181187204, 772595230, 225727296, 1761461410, 1267026428
    };

    /// <summary>
    /// The second lane's table differs from FPaTable, so the high half stops matching the low half
    /// once bytes start shifting out of the top.
    /// </summary>
    static readonly uint[] FPbTable = {
        0, 338958382, 1012672626, 677916764, 1821133002, 2025345252, 1355833528, 1155823766,
        1294764474, 1494782356, 1903206856, 1699002854, 564183408, 898947422, 503113986, 164163884,
        442045300, 242027354, 637876998, 842081064, 1993694142, 1658930064, 1250522060, 1589472226,
        1467325134, 1128366816, 1797894844, 2132650642, 1006227972, 802015786, 128318070, 328327768,
        545668806, 884090600, 484054708, 149819034, 1275753996, 1480486434, 1884708478, 1684162128,
        1839904636, 2040442706, 1375117070, 1170376480, 19333046, 353560472, 1031460804, 693030890,
        987704754, 787166620, 109249984, 313990638, 1448306040, 1114078550, 1779387658, 2117817636,
        2012455944, 1674034214, 1269795962, 1604031572, 461368514, 256636140, 656655536, 857201822,
        1429759394, 1091337612, 1768181200, 2102416894, 968109416, 763376966, 99091738, 299638068,
        404024344, 203486262, 608748650, 813489220, 1956160722, 1621933308, 1220840608, 1559270542,
        1331787478, 1532325624, 1933401764, 1728661130, 602750492, 936977970, 531699310, 193269312,
        38666092, 377087810, 1041356574, 707120944, 1858189222, 2062921608, 1386061780, 1185515514,
        1975409508, 1636451146, 1239577366, 1574333240, 422712238, 218499968, 627981276, 827991026,
        949146334, 749128432, 80673452, 284877442, 1411291668, 1076527674, 1749201510, 2088151624,
        1877428240, 2077446206, 1404788834, 1200584780, 57344218, 392108276, 1060579496, 721629318,
        583778730, 922737028, 513272280, 178516470, 1313311072, 1517523278, 1914413330, 1714403644,
        1044697962, 712035140, 35191576, 372040502, 1388878752, 1190953870, 1855239122, 2057350140,
        1936218832, 1734099710, 1328837282, 1526753932, 535040538, 198183476, 599276136, 931930694,
        605929502, 808048688, 406972524, 209055810, 1217497300, 1554354426, 1959633062, 1626978440,
        1764837796, 2097500554, 1433231830, 1096382968, 96272750, 294197568, 971057436, 768946482,
        516091308, 183956866, 580830686, 917167600, 1917756774, 1719319880, 1309838612, 1512478010,
        1408132118, 1205500984, 1873955940, 2072400970, 1063398620, 727069938, 54396078, 386538624,
        77332184, 279963382, 952620714, 754175620, 1746384402, 2082713148, 1414241888, 1082099278,
        1236760418, 1568894796, 1978359568, 1642022718, 624639912, 823076742, 426186714, 223547380,
        1803335368, 2135469798, 1461755578, 1125418644, 133234178, 331671084, 1001182832, 798543454,
        642793330, 845424476, 436999936, 238554926, 1255962552, 1592291222, 1988124618, 1655982052,
        1898292668, 1695661458, 1299811790, 1498256864, 497675638, 161346904, 569754884, 901897514,
        1007234054, 675099688, 5571700, 341908570, 1350919372, 1152482530, 1826180286, 2028819600,
        1274710030, 1607372832, 2007408764, 1670559826, 662094020, 860018922, 455796918, 253685912,
        114688436, 316807578, 982133190, 784216552, 1784301950, 2121158992, 1443258636, 1110604066,
        1369676666, 1167557460, 1845474056, 2043390758, 1026544560, 689687454, 24378306, 357032940,
        479138496, 146475758, 550714034, 887562908, 1879267850, 1681343012, 1281323640, 1483434582
    };

		#endregion
  }
}
