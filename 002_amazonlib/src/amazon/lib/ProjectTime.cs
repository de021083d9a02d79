/*
 * Get builds an instance from a project's ProjectPath and its parsed Params.syncDate. It returns
 * null when the project or params are missing or the date does not parse. Update then sets that
 * file's last write time to the date, and does nothing if the file is absent.
 */
using System;
using System.IO;
using vib;

namespace amazon.lib
{
	class ProjectTime
	{
		public string fileName;
		public DateTime date;
		public void Update()
		{
			var fi = new FileInfo(fileName);
			if(fi.Exists)
			{
				fi.LastWriteTime = date;
				fi.Refresh();
			}
		}

		internal static ProjectTime Get(BelbevikProject project)
		{
			if(project == null)
				return null;
			ProjectParams param = project.Params;
			DateTime dt;
			if(param != null && DateTime.TryParse(param.syncDate, out dt))
				return new ProjectTime { fileName = project.ProjectPath, date = dt };
			return null;
		}
	}
}
