using vim;

namespace vib
{
	// What the export GUI (003 AppShareGUIMaster) asks of a project.
	public abstract partial class Project
	{
		/// <summary>The project's file (the path its reference names), handed to the CAD app's commands.</summary>
		public string xprj
		{
			get { return GetProjectReference().FilePath; }
		}

		/// <summary>The ids the markers API knows the project's current model by: the revision's uuid and the project version it was exported as.</summary>
		public void GetProjectApiIds(out MarkersRevAndVersion.XIds ids)
		{
			ids = new MarkersRevAndVersion.XIds();
			if (currentProjectRev == null)
				return;
			ids.revision_uuid = currentProjectRev.uuid;
			ids.project_version = currentProjectRev.project_version;
		}
	}
}
