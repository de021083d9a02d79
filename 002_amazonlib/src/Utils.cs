/*
 * Provides Win32 helpers for the library: registry string reads and writes through Advapi32, and
 * raw CreateFile, ReadFile, WriteFile and CloseHandle imports used for named-pipe I/O. It also
 * resolves a per-user working folder. RegGetString and RegSetString open a key in the 64-bit
 * registry view, delegate to RegQueryValue or RegSetValue, and close the key in a finally block.
 * WindowsWorkingFolder reads a folder path from HKEY_CURRENT_USER. When that value is missing it
 * falls back to DefaultWorkingFolder and stores it, then makes sure the directory exists.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

namespace DorviLin
{
	public class Utils
	{
		private const String regWorkingFolderSubKey = "Software\\Daltalia\\Revizto4";
        private const String regWorkingFolderValue = "WorkingFolder";

        /// <summary>
        /// Access masks for RegOpenKeyEx and RegCreateKeyEx. KEY_WOW64_64KEY is combined with them
        /// so a 32-bit process uses the 64-bit registry view instead of the redirected one.
        /// </summary>
        private const int KEY_READ = 0x20019;
        private const int KEY_WRITE = 0x20006;
        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_WOW64_64KEY = 0x0100;
        private const int KEY_WOW64_32KEY = 0x0200;
        private const int KEY_ALL_ACCESS = 0xf003F;

        /// <summary>
        /// Registry value type codes reported by RegQueryValueEx. RegQueryValue switches on them to
        /// decide how to decode the raw bytes.
        /// </summary>
        private const int REG_NONE = 0; // No value type
        private const int REG_SZ = 1; // Unicode nul terminated string
        private const int REG_EXPAND_SZ = 2; // Unicode nul terminated string
        // (with environment variable references)
        private const int REG_BINARY = 3; // Free form binary
        private const int REG_DWORD = 4; // 32-bit number
        private const int REG_DWORD_BIG_ENDIAN = 5; // 32-bit number
        private const int REG_LINK = 6; // Symbolic Link (unicode)
        private const int REG_MULTI_SZ = 7; // Multiple Unicode strings
        private const int REG_RESOURCE_LIST = 8; // Resource list in the resource map
        private const int REG_FULL_RESOURCE_DESCRIPTOR = 9; // Resource list in the hardware description
        private const int REG_RESOURCE_REQUIREMENTS_LIST = 10;
        private const int REG_QWORD = 11; // 64-bit number

        /// <summary>
        /// Predefined root key handles, passed as the hKey argument of RegGetString and
        /// RegSetString.
        /// </summary>
        public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
        public static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001);
       
        [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
        extern private static int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);
        
		[DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]    
		private static extern
       int RegOpenKeyEx(
	UIntPtr hKey,
	[In()] string lpSubKey,
	int ulOptions,
	int samDesired,
	out IntPtr phkResult);
    
    [DllImport("Advapi32.dll", EntryPoint = "RegCreateKeyExW", CharSet = CharSet.Unicode)]    
    private static extern
       int RegCreateKeyEx(
	UIntPtr hKey,
	[In()] string lpSubKey,
	IntPtr lpReserved,
	[In()] string lpClass,
	int ulOptions,
	int samDesired,
	IntPtr lpSecurityAttributes,
	out IntPtr phkResult,
	IntPtr lpdwDisposition);
    
    [DllImport("Advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
    private static extern
       int RegQueryValueEx(
	IntPtr hKey,
	[In()] string lpValueName,
	IntPtr lpReserved,
	out int lpType,
	[Out()] byte[] lpData,
	ref int lpcbData);

    [DllImport("Advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]    
    private static extern 
	int RegSetValueEx(
	IntPtr hKey, 
	[In()] string lpValueName,
	IntPtr lpReserved,
	int dwType,
	[In()] byte[] lpData,
	int cbData);
    
    [DllImport("advapi32.dll")]
    static extern private int RegCloseKey(IntPtr hKey);

    /// <summary>
    /// kernel32 imports used by RouterClient on pipe handles. A failed CreateFile returns a handle
    /// equal to INVALID_HANDLE_VALUE, and ReadFile and WriteFile report the transferred byte count
    /// through the ref argument.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr CreateFile(
            String lpFileName,
            UInt32 dwDesiredAccess,
            UInt32 dwShareMode,
            IntPtr lpSecurityAttributes,
            UInt32 dwCreationDisposition,
            UInt32 dwFlagsAndAttributes,
            IntPtr hTemplateFile
            );

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(
        IntPtr handle,
        byte[] buffer,
        UInt32 toRead,
        ref UInt32 read,
        IntPtr lpOverLapped
        );

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool WriteFile(
        IntPtr handle,
        byte[] buffer,
        UInt32 count,
        ref UInt32 written,
        IntPtr lpOverlapped
        );

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(
        IntPtr handle
        );

    public const UInt32 GENERIC_READ = 0x80000000;
    public const UInt32 GENERIC_WRITE = 0x40000000;
    public const int INVALID_HANDLE_VALUE = -1;
    public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
    public const UInt32 FILE_FLAG_NO_BUFFERING = 0x20000000;    
    public const UInt32 OPEN_EXISTING = 3;


		/// <summary>
		/// Fills a 260-character buffer through SHGetFolderPath and returns its contents. The
		/// call's return code is not checked; only an exception leads to the Environment fallback.
		/// </summary>
		public static String GetUserPersonalFolder()
		{
			try
			{
			StringBuilder stringBuilder = new StringBuilder(260);
			SHGetFolderPath(IntPtr.Zero, 0x8005, IntPtr.Zero, 0, stringBuilder);
			return stringBuilder.ToString();
			}
			catch(Exception ex)
			{
				SLog.Write("ERROR at GetPublicDocumentsFolder : {0}",ex.Message);
			}
			return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		}

		/// <summary>
		/// Cached result of DefaultWorkingFolder. It stays null if the lookup threw, and the getter
		/// then retries on the next access.
		/// </summary>
		static String defaultWorkingFolder = null;
		public static String DefaultWorkingFolder
		{
			get
			{
				// Computed once by appending a fixed subfolder name to the personal folder. Later
				// reads return the cached string without touching the shell again.
				if (String.IsNullOrEmpty(defaultWorkingFolder))
				{
					try
					{
						String packagePath = Utils.GetUserPersonalFolder();
						defaultWorkingFolder = Path.Combine(packagePath, "Revizto4");
					}
					catch(Exception ex)
					{
						SLog.Write("ERROR: {0}", ex.Message);
					}
				}
				return defaultWorkingFolder;
			}
			private set { defaultWorkingFolder = value; }
		}

		public static String GetWindowsWorkingFolder()
		{
			return RegGetString(HKEY_CURRENT_USER, regWorkingFolderSubKey, regWorkingFolderValue);
		}

        public static void SetWindowsWorkingFolder(String folder)
        {
            RegSetString(HKEY_CURRENT_USER, regWorkingFolderSubKey, regWorkingFolderValue, folder);
        }
	
        /// <summary>
        /// Storing the default means later calls read the saved path even if the personal folder
        /// moves. A failure to create the folder is only logged, so the returned path may not
        /// exist.
        /// </summary>
        public static String WindowsWorkingFolder()
        {
            String folder = GetWindowsWorkingFolder();
            if (String.IsNullOrEmpty(folder))
            {
                folder = DefaultWorkingFolder;
                SetWindowsWorkingFolder(folder);
            }
            createFolder(folder);
            return folder;
        }

        /// <summary>
        /// Returns false and logs instead of throwing when the directory cannot be created.
        /// WindowsWorkingFolder ignores this result.
        /// </summary>
        private static Boolean createFolder(String folderPath)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                SLog.Write("ERROR at createFolder: {0}", ex.Message);
                return false;
            }
        }

        private static object RegQueryValue(IntPtr key, String value)
        {
            return RegQueryValue(key, value, null);
        }

		/// <summary>
		/// Reads a value into a buffer that starts at 65000 bytes and doubles while RegQueryValueEx
		/// returns 234 (65000, 130000, 260000 and so on). dataSize carries the buffer size in and
		/// the actual byte count back, which the string cases rely on. A result of 2 returns
		/// defaultValue, any other nonzero result is logged and thrown, and an unhandled type
		/// throws NotSupportedException.
		/// </summary>
		private static object RegQueryValue(IntPtr key, String value, object defaultValue)
		{
			int result; int type = 0;
			int MAX_PATH_SIZE = 65000;
			int dataSize = MAX_PATH_SIZE;
			byte[] lpData = new byte[MAX_PATH_SIZE];
			while ((result = RegQueryValueEx(key, value, IntPtr.Zero, out type, lpData, ref dataSize)) == 234)
			{
				MAX_PATH_SIZE = MAX_PATH_SIZE * 2;
				dataSize = MAX_PATH_SIZE;
				lpData = new byte[MAX_PATH_SIZE];
			}

			if (result == 2) return defaultValue;
			if (result != 0) { SLog.Write("RegQueryValue {0}: error: {1}",value,result); throw new Exception("Windows error code: " + result); }

			switch (type)
			{
				// Binary and untyped data return the whole allocated array, so its length is the
				// buffer size, not dataSize.
				case REG_NONE:
				case REG_BINARY:
					{
						return lpData;
					}
				// Little-endian assembly of the first four bytes: 0x10, 0x27, 0x00, 0x00 give
				// 0x2710 = 10000.
				case REG_DWORD:
					{
						Int32 x = lpData[0];
						x |= lpData[1] << 8;
						x |= lpData[2] << 16;
						x |= lpData[3] << 24;
						return x;
					}
				// The same four bytes are read in reverse order, so 0x00, 0x00, 0x27, 0x10 give
				// 10000.
				case REG_DWORD_BIG_ENDIAN:
					{
						Int32 x = lpData[3];
						x |= lpData[2] << 8;
						x |= lpData[1] << 16;
						x |= lpData[0] << 24;
						return x;
					}
				// Each byte is widened to UInt64 before shifting, so shifts of 32 and more keep
				// their bits. The result is returned as a signed Int64.
				case REG_QWORD:
					{
						UInt64 x = lpData[0];
						x |= (UInt64)((UInt64)lpData[1] << 8);
						x |= (UInt64)((UInt64)lpData[2] << 16);
						x |= (UInt64)((UInt64)lpData[3] << 24);
						x |= (UInt64)((UInt64)lpData[4] << 32);
						x |= (UInt64)((UInt64)lpData[5] << 40);
						x |= (UInt64)((UInt64)lpData[6] << 48);
						x |= (UInt64)((UInt64)lpData[7] << 56);
						return (Int64)x;
					}
				// dataSize normally counts the trailing NUL terminator, so the decoded string can
				// end in a NUL character, which RegGetString strips.
				case REG_SZ:
					{
						return Encoding.Unicode.GetString(lpData, 0, dataSize);
					}
				case REG_EXPAND_SZ:
					{
						string value2 = Encoding.Unicode.GetString(lpData, 0, dataSize);
						return Environment.ExpandEnvironmentVariables(value2);
					}
				// Splits the UTF-16 text at NUL characters, stopping at the first empty entry,
				// which marks the double-NUL end. For example, "a\0bc\0\0" yields ["a", "bc"].
				// Text with no NUL yields an empty array.
				case REG_MULTI_SZ:
					{
						var result2 = new List<String>();
						string data = Encoding.Unicode.GetString(lpData, 0, dataSize);
						int index = 0;
						int nul = data.IndexOf('\0', index);
						while (nul > index)
						{
							result2.Add(data.Substring(index, nul - index));
							index = nul + 1;
							nul = data.IndexOf('\0', index);
						}
						return result2.ToArray();
					}
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// Stores data as REG_SZ: its UTF-16 bytes plus two zero bytes as terminator, so "ab" is
		/// written as 4 + 2 = 6 bytes. A nonzero result is logged and thrown.
		/// </summary>
		private static void RegSetValue(IntPtr key, String value, String data)
		{
			int byteCount = Encoding.Unicode.GetByteCount(data) + 2;
			var bytes = new byte[byteCount];
			Encoding.Unicode.GetBytes(data, 0, data.Length, bytes, 0);
			bytes[byteCount - 2] = 0x00; // Null terminate
			bytes[byteCount - 1] = 0x00;

			int result = RegSetValueEx(key, value, IntPtr.Zero, REG_SZ, bytes, byteCount);
			if (result != 0) { SLog.Write("RegSetValue {0}: error: {1}",value, result); throw new Exception("Windows error code: " + result); }
		}

		
		/// <summary>
		/// Returns null when the key cannot be opened, the value is missing or not a string type,
		/// or it is empty after trimming. REG_EXPAND_SZ values come back with environment variables
		/// expanded. Exceptions from RegQueryValue propagate after the key is closed.
		/// </summary>
		public static String RegGetString(UIntPtr hKey, string subKey, String value)
		{
			IntPtr key;
			int result;
			if ((result = RegOpenKeyEx(hKey, subKey, 0, KEY_QUERY_VALUE | KEY_WOW64_64KEY, out key)) != 0)
			{
				SLog.Write("RegOpenKeyEx KEY_QUERY_VALUE {0}/{1}: error: {2}",subKey, value,result);
				return null;
			}

			try
			{
				object lpValue = RegQueryValue(key, value);
				if (lpValue is String)
				{
					var res = lpValue as String;
					// Cut off any Nul terminators
					while (true)
					{
						// A value made only of NUL characters shrinks to empty and yields null
						// rather than an empty string.
						if (res.Length == 0) return null;
						if (res[res.Length - 1] != 0) break;
						res = res.Substring(0, res.Length - 1);
					}
					return res;
				}
			}
			finally
			{
				RegCloseKey(key);
			}
			return null;
		}

        /// <summary>
        /// Opens the key with write access and, if that fails, creates it, so a missing key is made
        /// on the first write. If creation also fails, the write is skipped with only a log entry.
        /// Errors from RegSetValue are thrown after the key is closed.
        /// </summary>
        public static void RegSetString(UIntPtr hKey, String subKey, String value, String data)
        {
	        IntPtr key;
            int result;
	        if ((result = RegOpenKeyEx(hKey, subKey, 0, KEY_WRITE | KEY_WOW64_64KEY, out key)) != 0)
	        {
                SLog.Write("RegOpenKeyEx KEY_WRITE {0}/{1}: error: {2}", subKey, value, result);

                if ((result = RegCreateKeyEx(hKey, subKey, IntPtr.Zero, null, 0, KEY_ALL_ACCESS | KEY_WOW64_64KEY, IntPtr.Zero, out key, IntPtr.Zero)) != 0)
                {
                    SLog.Write("RegOpenKeyEx KEY_CREATE {0}/{1}: error: {2}", subKey, value, result);
                        return;
                }
            }		

            try
            {
                RegSetValue(key, value, data);
            }
            finally
            {
                RegCloseKey(key);
            }
        }
	}
}
