public partial class Markers2
{
	/// <summary>Subscribes for the new comments; nothing waits for the end.</summary>
	public void SyncComments(vim.Marker marker)
	{
		SyncComments(marker, null);
	}
}
