/*
 * Switches an image's raycast target so the panel can catch clicks. It starts off, and afterwards
 * follows whatever state blockFlags reports. The flags are set when the features screen changes
 * (true for the message box screen) and when the save-as message shows or hides.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClicksBlockerPanel5 : MonoBehaviour 
{
	[SerializeField]
	private Image img;

	private bool BlockRaycasts
	{
		set
		{
			img.raycastTarget = value;
		}
	}

	void Awake()
	{
		BlockRaycasts = false;

		// Only the slots SelfVisible and SheetLoaded, values 0 and 1, are ever set.
		blockFlags = new FlagsAnyTrue(2);
		blockFlags.OnStateChanged += blockFlags_OnStateChanged;

		aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) => 
		{
			blockFlags.Set((int)eGestureEnableFlags.SelfVisible, to == application.logic.ScreensEnum.MEASSAGE_BOX, false);
		};
	}

	private FlagsAnyTrue blockFlags;
	private enum eGestureEnableFlags
	{
		SelfVisible = 0,
		SheetLoaded,
		NotNewIssue,
		NotSnapshotView,

		COUNT
	}

	public void ProjectSaveAsMessageVisibilityChanged(bool visible)
	{
		blockFlags.Set((int)eGestureEnableFlags.SheetLoaded, visible, false);
	}

	#region blockFlags events

	private void blockFlags_OnStateChanged(bool block)
	{
		BlockRaycasts = block;
	}

	#endregion
}
