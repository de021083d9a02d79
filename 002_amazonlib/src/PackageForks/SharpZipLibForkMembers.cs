// Members of the SharpZipLib build the product was written against that the served SharpZipLib 1.4.2 lacks, added as
// C# 14 static extension members of ZipConstants: a temporary folder setting (001's Platform sets it to the app's
// cache) and the temporary files and folders 002 makes under it. Written from their callers.
using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
    public static class SharpZipLibForkMembers
    {
        /// <summary>
        /// Null until the app sets it, and an empty value counts as unset.
        /// </summary>
        static string _temporaryCachePath;

        extension(ZipConstants)
        {
            /// <summary>The folder temporary files go to; the system's temporary folder until the app sets its cache.</summary>
            public static string temporaryCachePath
            {
                // The fallback is computed on each read, so clearing the setting returns to the
                // system temporary folder.
                get { return string.IsNullOrEmpty(_temporaryCachePath) ? Path.GetTempPath() : _temporaryCachePath; }
                set { _temporaryCachePath = value; }
            }

            /// <summary>A new empty file with a unique name in temporaryCachePath; returns its path.</summary>
            public static string GetTempFileName()
            {
                // Creates the folder and any missing parents, and does nothing if it already
                // exists.
                Directory.CreateDirectory(ZipConstants.temporaryCachePath);
                while (true)
                {
                    string path = Path.Combine(ZipConstants.temporaryCachePath, "tmp" + Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        // CreateNew fails when the name exists, so two callers never get the same
                        // file; the stream is closed at once, leaving an empty file. The filter
                        // retries only on such a name clash, and any other IOException propagates.
                        new FileStream(path, FileMode.CreateNew).Dispose();
                        return path;
                    }
                    catch (IOException) when (File.Exists(path))
                    {
                    }
                }
            }

            /// <summary>A new empty folder with a unique name in temporaryCachePath; returns its path ending in a separator.</summary>
            public static string CreateTempDirectory()
            {
                // CreateDirectory also succeeds on an existing folder, so uniqueness rests on the
                // GUID alone.
                string path = Path.Combine(ZipConstants.temporaryCachePath, "tmp" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(path);
                // The trailing separator lets callers append a file name directly.
                return path + Path.DirectorySeparatorChar;
            }
        }
    }
}
