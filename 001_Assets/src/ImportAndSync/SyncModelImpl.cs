/*
 * Reads and writes the loaded project's sync type through its settings' no_sync_vimed flag,
 * raising OnModelWasChanged after each write.
 */
using System;


namespace ImportAndSync
{
	public class SyncModelImpl : ISyncModel
	{
		private vib.Project project { get { return aux.Singleton<ProjectOpener>.Instance.LoadedProject; } }
		public bool IsLocal { get { return project == null || project.IsLocal; } }
		private bool isBusyDB { get { return commonModel.isBusyDB; } }
		public SyncTypeEnum SyncType
		{
			get
			{
				var settings = project == null ? null : project.Prj4_ProjectSettings();
				// No project or no settings reads as Full, as does any flag above 0.
				return settings == null || settings.no_sync_vimed > 0 ? SyncTypeEnum.Full : SyncTypeEnum.Partial;
			}
			set
			{
				// While the shared model reports the database busy, both the write and its event
				// are skipped.
				if( isBusyDB ) return;
				var data = new vim.ProjectSettingsLocation();
				data.no_sync_vimed = (value == SyncTypeEnum.Full ? 1 : 0);
				project.Prj4_UpdateProjectSettings( data );
				doChanges();
			}
		}

		public SyncModelImpl( CommonScheduleModelImpl commonModel )
		{
			this.commonModel = commonModel;
		}
		private CommonScheduleModelImpl commonModel;

		public event Action OnModelWasChanged;
		private void doChanges() { if( OnModelWasChanged != null ) OnModelWasChanged(); }
	}
}
