/*
 * Keeps the associated-file list in step with the schedule model's source list. Refresh matches
 * sources to existing models by id, adds new ones, drops the rest, and keeps the list sorted by
 * path and then by importer id. Each model's settings and remove requests are forwarded through
 * this class's events with the source data. The search field matches file names or importer names.
 */
using System;
using System.Collections.Generic;
using System.IO;



using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    using ImportAndSync;

	public sealed class ImporterAssociatedFileFilteredScrollViewController : FilteredScroll<ImporterAssociatedFileController, ImporterAssociatedFileModel, ImporterAssociatedFileView>
	{
        [SerializeField] private ScrollRect scrollView;
		[SerializeField] private ImporterAssociatedFileView itemPrefab;

        private static ImporterAssociatedFileModelComparer comparer = new ImporterAssociatedFileModelComparer();

		public event Action<IImporterSourceModel> OnChangeImporterSettings;
        public event Action<IImporterSourceModel> OnRemoveAssociation;

        private void FierOnChangeImporterSettings(IImporterSourceModel data) 
        { 
            if(OnChangeImporterSettings != null) OnChangeImporterSettings(data); 
        }
		private void FierOnRemoveAssociation(IImporterSourceModel data) 
        { 
            if(OnRemoveAssociation != null) OnRemoveAssociation(data); 
        }

		private void Awake()
		{
			this.InitializeComponents();
		}


		private void InitializeComponents()
		{
			// An existing listBuilder is kept. Otherwise one is added to this object and given the
			// scroll view and row prefab by whichever of Awake or Init runs first.
			if(this.listBuilder != null) return;

			this.listBuilder = base.gameObject.AddComponent<ImporterAssociatedFileController>();
			this.listBuilder.Init( scrollView, this.itemPrefab );
		}


		public override void Init()
		{
			this.InitializeComponents();
			// The search request is connected before base.Init runs the filter for the first time.
			this.ConnectRequest( new ImporterAssociatedFileSearchRequest( this.filterInput ) );
			base.Init();
		}


		public bool Remove( string modelId )
		{
			// Looks the model up by FileName rather than Id; a missing model returns false.
			var model = this.items.Find( ( item ) => item.FileName == modelId );
			if( model == null ) return false;
			Debug.Log("Remove associated model: " + modelId);
			if(!this.items.Remove( model ))
			{
				Debug.LogError( "Can't remove model: " + model.FileName + " from associated files..." );
				return false;
			}

			model.Release();
			this.items.Sort( comparer );
			this.listBuilder.SetDirty();
			return true;
		}


		public void Refresh( IList<IImporterSourceModel> sources )
		{
			// Every model is marked expired, then each source found by id, ignoring case, clears
			// its mark. With items a and b and sources B and c: b stays, c is added, a is released
			// and removed, and the list is sorted and redrawn.
			this.items.ForEach( (item) => item.Expired = true );
			var sortRequired = false;


			foreach(var descriptor in sources)
			{
				var index = this.items.FindIndex( ( item ) => item.Id.Equals( descriptor.Id, StringComparison.OrdinalIgnoreCase ) );
				if(index >= 0) items[index].Expired = false;
				else
				{
					var model = new ImporterAssociatedFileModel( descriptor ) { Expired = false, };
					model.OnChangeImporterSettings += () => FierOnChangeImporterSettings( model.RawData );
					model.OnRemoveAssociation += () => FierOnRemoveAssociation( model.RawData );
					this.items.Add( model );
					sortRequired = true;
				}
			}


			var rebuildRequired = false;
			// Runs backwards so RemoveAt does not shift the items still to visit.
			for(var i = items.Count-1; i >= 0; i--)
            {
                var model = items[i];
                if(!model.Expired) continue;

                rebuildRequired = true;
                model.Release();
                items.RemoveAt(i);
			}

			// Only additions trigger a resort; removals keep the order already sorted.
			if(sortRequired) this.items.Sort( comparer );
			if(rebuildRequired || sortRequired) this.listBuilder.SetDirty();
		}

		#region [IMPORTANT] HELPER CLASSES

		private class ImporterAssociatedFileModelComparer : IComparer<ImporterAssociatedFileModel>
		{
			public int Compare( ImporterAssociatedFileModel left, ImporterAssociatedFileModel right )
			{
				return Compare( left.RawData, right.RawData );
			}
			public int Compare( IImporterSourceModel left, IImporterSourceModel right )
			{
				// Paths equal apart from case, such as "a.fbx" and "A.FBX", are ordered by
				// importer id. Other paths use the culture-sensitive string CompareTo.
				if(!left.Path.Equals( right.Path, StringComparison.OrdinalIgnoreCase ))
					return left.Path.CompareTo( right.Path );
				return ((int)left.ImporterId).CompareTo( (int)right.ImporterId );
			}
		}



		private class ImporterAssociatedFileSearchRequest : SearchRequest5<ImporterAssociatedFileModel>
		{
			public ImporterAssociatedFileSearchRequest( SimpleFilterViewImpl5 view, int orderId = 0) : base( view, orderId ) { }
			public override bool MatchFilter(ImporterAssociatedFileModel item)
			{
				// An inactive request passes every item; an active one never matches a model
				// without a file name.
				if(!this.IsActive) return true;

				if(string.IsNullOrEmpty( item.FileName )) return false;


				// Case-insensitive substring match: the keyword "Fbx" matches "chair.FBX", or any
				// importer name that contains it.
				var keyword = this.StringRequest.ToLowerInvariant();
				{
					if(item.FileName.ToLowerInvariant().Contains( keyword )) return true;
					var importerName = string.IsNullOrEmpty( item.ImporterName ) ? string.Empty : item.ImporterName.ToLowerInvariant();
					if(importerName.Contains( keyword )) return true;
				}

				return false;
			}
		}

		#endregion
	}
}
