/*
 * Collects a desktop machine's memory, OS architecture, install date, processor and video adapter
 * details through WMI queries into one static SystemInfo shared by every instance. GetHardwareInfo
 * builds an instance only for its constructor, which sets the device model, OS string and UI
 * language and then runs the three queries in order, each writing its own fields of si. A query
 * that throws leaves fixed fallback values in that query's fields.
 */
using static vib.Utils;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using IO = System.IO;
using System;

namespace amazon.lib.v2
{
	public class HardwareInfoWin32
	{
        /// <summary>
        /// Shared by all instances: each construction overwrites the same object, and
        /// GetHardwareInfo returns this same reference every time.
        /// </summary>
        static vib.Utils.SystemInfo si = new vib.Utils.SystemInfo();

        /// <summary>
        /// Reassigned by every query; no searcher is kept beyond the method that made it.
        /// </summary>
        ManagementObjectSearcher find;

        public static vib.Utils.SystemInfo GetHardwareInfo()
		{
			var info = new HardwareInfoWin32();

			return si;	
		}

		private static String QueryWin32OperatingSystem {
			get {
				return "SELECT * FROM Win32_OperatingSystem";
			}
		}

		private static String QueryWin32Processor {
			get {
				return "SELECT * FROM Win32_Processor";
			}
		}

		private static String QueryWin32_VideoController {
			get {
				return "SELECT * FROM Win32_VideoController";
			}
		}

		public HardwareInfoWin32()
		{
			 si.device_model = "desktop";

			si.os = System.Environment.OSVersion.ToString();
			si.system_language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			GetMemoryInformation();
			GetProcessorInformation();
			GetVideoInformation();
		}
        
        private void GetMemoryInformation()
		{
			try
			{
				find = new ManagementObjectSearcher(QueryWin32OperatingSystem);
				foreach (ManagementObject objMOS in find.Get())
				{
					var memorySize = (UInt64)objMOS["TotalVisibleMemorySize"];
					// TotalVisibleMemorySize is in kilobytes, so 8388608 becomes "8192".
					si.system_memory = (memorySize/1024).ToString(); // в мегабайтах
					si.word_length = objMOS["OSArchitecture"].ToString();
                    // When several objects are returned, the last one's values remain.
                    si.uniqId = objMOS["InstallDate"].ToString();
				}
			}
			catch
			{
				// Any failure, including a missing property or a failed cast, replaces all three
				// fields, even ones the loop already set.
				si.system_memory = "0";
				si.word_length = "32";
                si.uniqId = "undefinedGuid";
			}
        }

		private void GetProcessorInformation()
		{
			try
			{
				find = new ManagementObjectSearcher("root\\CIMV2", QueryWin32Processor);
				foreach (ManagementObject objMOS in find.Get())
				{
					si.processor = objMOS["Name"].ToString();
				}
			}
			catch
			{
				si.processor = "n/a";
			}
        }

		private void GetVideoInformation()
		{
			try
			{
				find = new ManagementObjectSearcher(QueryWin32_VideoController);
				foreach (ManagementObject objMOS in find.Get())
				{               
					// AdapterRAM is cast as a UInt32, so a null or differently typed value throws
					// into the catch; 2147483648 bytes becomes "2048".
					var memorySize = (UInt32)objMOS["AdapterRAM"];
					si.video_memory = (memorySize / 1048576).ToString();  // конвертим из байт в мегабайты
					si.video_name = objMOS["Caption"].ToString();
					si.video_resolution = objMOS["VideoModeDescription"].ToString();
					// The driver version is stored in the video_opengl field.
					si.video_opengl = objMOS["DriverVersion"].ToString();
				}

            }
			catch
			{
                Log.Write("Error GetVideoInformation");
				si.video_memory = "0";
				si.video_name = "n/a";
				si.video_resolution = "640x480";
				si.video_opengl = "n/a";
			}
        }
	}
}
