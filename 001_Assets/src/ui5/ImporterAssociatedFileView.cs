/*
 * Row widget for one associated source file. Awake wires its two buttons to the Fier methods,
 * which raise this view's events, and the model fills its texts, enables the settings button and
 * sets its vertical place. Because rows are pooled, ResetEvents runs before each rewiring, so one
 * view never holds the handlers of two rows.
 */
using System;

using self          = global::ui5.ImporterAssociatedFileView;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;


namespace ui5
{
	[RequireComponent(typeof(RectTransform))]
	public sealed class ImporterAssociatedFileView : MonoBehaviour, IView5
	{
        [SerializeField] private Text sourceFileName;
		[SerializeField] private Text importerName;
		[SerializeField] private Button changeImporterSettingsButton;
		[SerializeField] private Button removeButton;

		public event Action OnChangeImporterSettings;
		public event Action OnRemoveAssociation;

		private RectTransform rectTransform;

		private void Awake()
		{
			rectTransform = this.transform as RectTransform;
			changeImporterSettingsButton.onClick.AddListener( FierOnChangeImporterSettings );
			removeButton.onClick.AddListener( FierOnRemoveAssociation );
		}

		public void FierOnChangeImporterSettings() { if(OnChangeImporterSettings != null) OnChangeImporterSettings(); }
		public void FierOnRemoveAssociation() { if(OnRemoveAssociation != null) OnRemoveAssociation(); }

		public void ResetEvents()
		{
			this.OnChangeImporterSettings = null;
			this.OnRemoveAssociation = null;
		}

		public void Repaint( float y )
		{
			// y is a distance down from the parent's top, so it is negated: a row at y = 40 sits
			// at anchored (0, -40).
			rectTransform.anchoredPosition = new Vector2( 0, -y );
		}

		public void Repaint( string fileName, string importerName )
		{
			sourceFileName.text = fileName;
			this.importerName.text = importerName;
		}

		public void Repaint( bool isEditable )
		{
			changeImporterSettingsButton.interactable = isEditable;
		}
	}
}
