// Replacement for ExifLib's reader, written from its callers in 001 (the chat turns a JPEG picture upright by its
// EXIF orientation); the EXIF itself is read by the MetadataExtractor package.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
	/// <summary>The EXIF orientation tag's values (1-8): where the picture's first row and first column are.</summary>
	public enum ExifOrientation
	{
		/// <summary>
		/// Orientation comes from the first IFD0 directory that MetadataExtractor finds. A parse
		/// failure leaves Undefined, and other exceptions pass on.
		/// </summary>
		Undefined = 0,
		TopLeft = 1,
		TopRight = 2,
		BottomRight = 3,
		BottomLeft = 4,
		LeftTop = 5,
		RightTop = 6,
		RightBottom = 7,
		LeftBottom = 8,
	}

	/// <summary>What the EXIF of a JPEG file tells.</summary>
	public class JpegInfo
	{
		public ExifOrientation Orientation;
	}

	public static class ExifReader
	{
		/// <summary>Reads the JPEG file's EXIF; a file without one (or no JPEG) gives Undefined.</summary>
		public static JpegInfo ReadJpeg(FileInfo file)
		{
			var info = new JpegInfo();
			try
			{
				var ifd0 = ImageMetadataReader.ReadMetadata(file.FullName).OfType<ExifIfd0Directory>().FirstOrDefault();
				int orientation;
				if (ifd0 != null && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out orientation))
					info.Orientation = (ExifOrientation)orientation;
			}
			catch (ImageProcessingException)
			{
			}
			return info;
		}
	}
}
