using aux              = global::auxilary;
using vim              = global::vim.storage;
using vib              = global::vimf.bin;
using threading        = global::threading;
using services         = global::services;
using application      = global::application;

using ui5              = global::ui5;
using iGUI             = global::iGUI;
using shared         = global::shared;

using UnityEngine;
using UnityEngine.UI;

public class ImporterAssociatedFileController : ReusableItemController5<ui5.ImporterAssociatedFileModel, ui5.ImporterAssociatedFileView>
{
	public void Init( ScrollRect scrollView, ui5.ImporterAssociatedFileView itemPrefab )
	{
		this.itemPrefab = itemPrefab;
		this.scrollView = scrollView;
		this.updateInterval = 0.3f;
		this.extraRowsCount = 5;
	}
}
