/*
 * Stores and reads, per PlayerPrefs key, the folder of the last file used, with the platform
 * documents path as the default when nothing is stored or no folder can be taken from the path.
 */
using UnityEngine;
using System.IO;

using aviassembler;

namespace FileSystem {
    public static class FileManager {
        public static string GetLastPathForKey(string key) {
            return PlayerPrefs.GetString(key, Platform.DocumentsPath);
        }

        public static void SetLastPathForKey(string key, string fullPath) {
            string path = Platform.DocumentsPath;
            try {
                path = System.IO.Path.GetDirectoryName(fullPath);
            } catch {
                path = Platform.DocumentsPath;
            } finally {
                // This runs after either branch, so the key is written on every call.
                PlayerPrefs.SetString(key, path);
            }
        }

        public class Result {
            public bool Ok = false;
            public string FullPath = string.Empty;
        }
    }
}
