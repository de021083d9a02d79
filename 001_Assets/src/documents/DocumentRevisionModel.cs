/*
 * Wraps one revision for its list row. The texts are formatted once at construction, the list sets
 * the flags, and Refresh pushes both into the bound view and rewires its click to this model's
 * OnClick.
 */
using System;
using vib.db;

/// <summary>A row of a sheet's revisions list: the revision, its number in the list, and whether it is the current, the latest, the selected one.</summary>
public class DocumentRevisionModel : ViewModelBase<DocumentRevisionView>
{
	public readonly ProjectRev revision;

	public bool isSelected;
	public bool isCurrent;
	public bool isLatest;

	public event Action OnClick = () => { };

	public DocumentRevisionModel(ProjectRev revision, int number)
	{
		this.revision = revision;
		revisionString = number.ToString();
		authorString = revision.author ?? string.Empty;
		// The creation time is shown in local time: the date through the app's short date format,
		// the time on a 24-hour clock.
		var created = revision.created.ToLocalTime();
		dateString = string.Format(aux.UserText.shortDateFormating, created);
		timeString = created.ToString("HH:mm");
	}

	public string revisionString { get; private set; }
	public string authorString { get; private set; }
	public string dateString { get; private set; }
	public string timeString { get; private set; }

	public void Refresh()
	{
		RefreshView();
	}

	protected override void RefreshView()
	{
		if (View != null)
		{
			// Clearing first keeps repeated refreshes from stacking click handlers on the view.
			View.ResetEvents();
			View.Refresh(this);
			View.OnClick += () => OnClick();
		}
	}
}
