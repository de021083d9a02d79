/*
 * Enumerations stored in the database tables; sqlite-net keeps enum columns as their integer
 * values. Because of that, a member's position is its stored value: inserting or reordering
 * members changes how existing rows are read. Members with explicit values hold older numbers and
 * make aliases, so two names can read the same stored number. New members belong at the end of
 * each list.
 */
namespace vib.db
{
	public enum ContentType
	{
		Undefined,
		APP_SETTINGS,
		BIN_CONSOLIDATED,
		MISC_PLAN,
		MISC_TEX_ETC,
		MISC_TEX_PVR,
		ORIGINAL_FILES,
		PROD,
		QUICK,
		SCENE_DESCRIPTION,
		SKYBOX,
		SOURCE,
		TEXT2D,
		VIEWER_LIHTMAP,
		VIEWER_PROPERTIES,
		VIEWER_SCENE,
		VIEWER_SCENE_DEF,
		VIEWER_TEXTURE,
		VIEWER_TEXTURE_DXT,
		VIEWER_TEXTURE_PVRTC,
		VIEWER_THUMB,
		editorSceneSettings,
		thumb512,
		watermarkPicture,
	}

	public enum DocumentContentType
	{
		PATH,
		LINK,
		LOCATION,
		EDITOR_CAD,
		PREVIEW,
		PROPERTIES,
		PROPERTIES_USER,
		vima,
		vimb,
		vimdx,
		vimed,
		viml,
	}

	public enum DocumentContentSubType
	{
		NONE,
		SHEET,
		PAGES,	// a page of a PDF (DocumentContent.page, .rotation)
		IMAGE,	// a picture and its preview (a screenshot)
		TRACK,	// a recorded track's frames, its sound and its first frame's picture
	}

	public enum DocumentType
	{
		CAD_SCENE,
		TRACK,
		VIEWPOINT_FROM_COMMENT,
		vimed,
		SCREENSHOT,
	}

	public enum DocumentPartType
	{
		Document,
		ViewPoint,
	}

	public enum ImportRecordType
	{
		task,
		login,
		error,
		report,
	}

	/// <summary>
	/// Values run from Trunk = 0 to ViewPoint = 17; Viewer is also 17, vt_sync_folder is 19, and 18
	/// has no name.
	/// </summary>
	public enum ProjectBranchType
	{
		Trunk,
		main,
		MAIN,
		Main,
		ACTUAL,
		Active,
		BRANCH_TYPE_BRANCH,
		BRANCH_TYPE_MERGED,
		CORE,
		Changed,
		FAILED,
		LOCAL,
		OTHER,
		Private,
		Removed,
		SESSION,
		SHARED,
		ViewPoint,
		Viewer = ViewPoint,	// the viewer's branch: 003 names it Viewer, 002 ViewPoint
		vt_sync_folder = ViewPoint + 2,	// the value it had (the projects already kept hold it)
	}

	/// <summary>
	/// Counting from title = 0, Project_Bucket is 3, Server_Access is 5, Server_Region is 6 and
	/// server_region is 7, so SERVER is also 7 and 4 has no name.
	/// </summary>
	public enum ProjectPropType
	{
		title,
		Name,
		Project_Name,
		Project_Bucket,
		SERVER = server_region,	// the project's server region id: the sync writes it as server_region, the projects list reads it as SERVER
		Server_Access = Project_Bucket + 2,	// the values after it stay as they were (the projects already kept hold them)
		Server_Region,
		server_region,
		server_org,
		server_org_before_detaching,
		revision_before_detaching,
		storage_type,
		storage_path,
		Storage_Type,
		Storage_Location,
		local_storage_path,
		branch_id,
		LastRevisionNumber,
		latest_number_revision,
		latest_number_revision2,
		last_sync_revision_id,
		CUR_REVISION_ID,
		Current_Revision_Number,
		Current_Revision_UUID,
		PROJECT_PT_CURRENT_REVISION_NUMBER,
		PROJECT_PT_VIEWPOINTS_ANIMATION,
		CLD_SHARED_COMMITED_REV_NUM,
		SCENE_VERSION,
		USED_REV_ID,
		cloud_api,
		folderProvider,
		is_temp_need_update,
		s3_id,
		show_thumbs_again,
		title_need_commit,
	}

}
