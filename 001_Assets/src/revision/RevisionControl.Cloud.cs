using amazon.lib;
using vib;

/// <summary>
/// The cloud library's revision control as the viewer's scripts reach it through the scene's RevisionControl
/// (the global name hides amazon.lib's): its state and calls, passed on.
/// </summary>
partial class RevisionControl
{
	public static string ErrorMessage
	{
		get { return amazon.lib.RevisionControl.ErrorMessage; }
	}

	public static string StackTrace
	{
		get { return amazon.lib.RevisionControl.StackTrace; }
	}

	public static bool loadAllItems
	{
		get { return amazon.lib.RevisionControl.loadAllItems; }
		set { amazon.lib.RevisionControl.loadAllItems = value; }
	}

	/// <summary>Where the cloud projects are kept (Platform sets the cache folder).</summary>
	public static string cloudProjectsPath
	{
		get { return amazon.lib.RevisionControl.cloudProjectsPath; }
		set { amazon.lib.RevisionControl.cloudProjectsPath = value; }
	}

	/// <summary>A project was made here: the projects list gets it.</summary>
	public static void OpProjectListProjectCreated(Project project)
	{
		amazon.lib.RevisionControl.OpProjectListProjectCreated(project);
	}

	/// <summary>A local project went to the cloud: its item in the projects list changes.</summary>
	public static void OpProjectListProjectUploaded(Project project)
	{
		amazon.lib.RevisionControl.OpProjectListProjectUploaded(project);
	}

	/// <summary>Gets one tile of a tiled sheet image; answer(stream) with its bytes.</summary>
	public static System.IAsyncResult RequestSheetTile(vim.TiledImage tileImage, string tileId, System.Action<System.IO.Stream> answer)
	{
		return amazon.lib.RevisionControl.RequestSheetTile(tileImage, tileId, answer);
	}

	/// <summary>Removes a project from this computer (its cache and its item in the list).</summary>
	public static ResultInfo RemoveProject(ProjectReference reference)
	{
		return amazon.lib.RevisionControl.RemoveProject(reference);
	}

	public static Project OpenProjectByPath(string pathName, bool readOnly = false)
	{
		return amazon.lib.RevisionControl.OpenProjectByPath(pathName, readOnly);
	}

	public static ResultInfo DetachFromCloud(ProjectReference item)
	{
		return amazon.lib.RevisionControl.DetachFromCloud(item);
	}

	public static ResultInfo DetachFromCloud(ProjectReference item, bool doesChangeTitle, string title, bool clearCloudCache, bool preserveItemsFromCache)
	{
		return amazon.lib.RevisionControl.DetachFromCloud(item, doesChangeTitle, title, clearCloudCache, preserveItemsFromCache);
	}

	public static bool ClearCaches(ProjectReference item)
	{
		return amazon.lib.RevisionControl.ClearCaches(item);
	}

	public static Result GetProjectInfo(ProjectReference reference, ref BelbevikProjectInfo header)
	{
		return amazon.lib.RevisionControl.GetProjectInfo(reference, out header);
	}

	public static void Prj4_RequestContent(Project.IContent content, Project.ContentSubtype subtype, System.Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
	{
		amazon.lib.RevisionControl.Prj4_RequestContent(content, subtype, answer, progress, numAttemps, priority);
	}

	public static bool IsEditorAvalable()
	{
		return amazon.lib.RevisionControl.IsEditorAvalable();
	}
}
