

/*
 * Sets up a reusable item controller for associated-file entries, giving it a scroll view, an item
 * prefab and fixed tuning values.
 */
using UnityEngine;
using UnityEngine.UI;

public class ImporterAssociatedFileController : ReusableItemController5<ui5.ImporterAssociatedFileModel, ui5.ImporterAssociatedFileView>
{
	public void Init( ScrollRect scrollView, ui5.ImporterAssociatedFileView itemPrefab )
	{
		this.itemPrefab = itemPrefab;
		this.scrollView = scrollView;
		// Callers cannot change these two tuning values; every Init call resets them to these
		// constants.
		this.updateInterval = 0.3f;
		this.extraRowsCount = 5;
	}
}
