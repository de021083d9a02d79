/*
 * Wraps one importer source record as a list row: id, path, title (the file-name part of the path)
 * and importer name all read through to the record, and RefreshView pushes them into the pooled
 * row view.
 */
using System;
using System.IO;


using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	public sealed class ImporterAssociatedFileModel : ViewModelBase<ImporterAssociatedFileView>
	{
		public bool Expired { get; set; }
        public ImportAndSync.IImporterSourceModel RawData { get; private set; }

		public string Id { get { return RawData.Id; } }
		public string FileName { get { return RawData.Path; } }
		public string Title { get { return Path.GetFileName( RawData.Path ); } }
		public string ImporterName { get { return RawData.ImporterId.ToString(); } }


		public ImporterAssociatedFileModel( ImportAndSync.IImporterSourceModel rawData )
		{
			this.RawData = rawData;
		}

		public event Action OnChangeImporterSettings;
		public event Action OnRemoveAssociation;

		protected override void RefreshView()
		{
			if(View == null) return;

			View.ResetEvents();
			// The model's handlers are added as they stand now, so a handler subscribed to the
			// model later reaches the view only on its next refresh.
			View.OnChangeImporterSettings += OnChangeImporterSettings;
			View.OnRemoveAssociation += OnRemoveAssociation;

			View.Repaint( this.Title, this.ImporterName );
			View.Repaint( RawData.IsEditable );
		}
	}
}
