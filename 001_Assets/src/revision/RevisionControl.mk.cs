using amazon.lib;
using vib;

partial class RevisionControl
{
	/// <summary>The project list's entry of a project (null: not in the list).</summary>
	public static amazon.lib.RevisionControl.ProjectItem GetProjectsListItem(ProjectReference item)
	{
		return amazon.lib.RevisionControl.GetProjectsListItem(item);
	}

	/// <summary>What of a document changed, as the sheet views test it (DocumentChange.fields).</summary>
	public static class FieldChange
	{
		/// <summary>The document's body (its content files: the sheet's tiles, the model) changed.</summary>
		public const Project.DocumentChange.Fields BODY_ELEMENT = Project.DocumentChange.Fields.Body;
	}
}
