/*
 * Lets a path be turned into a file URI with an extension call, handing the work to
 * ProjectHelper.ToUri.
 */
namespace aux
{
	/// <summary>
	/// Paths as file URIs (what ProjectHelper.ToUri gives), called on the path.
	/// </summary>
	public static class PathExtensions
	{
		public static string ToUri(this string path)
		{
			return ProjectHelper.ToUri(path);
		}
	}
}
