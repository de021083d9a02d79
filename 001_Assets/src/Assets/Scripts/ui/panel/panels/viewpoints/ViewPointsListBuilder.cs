/*
 * Keeps the view-points panel in step with the loaded project. A build asks the project for its
 * view points, and revision-control events then add, remove, update or re-home entries on the
 * panel. An added entry that is the home view point is applied at once if a scene is loaded, and
 * each scene load rebuilds the list and applies the home view point. Connect must run after Awake
 * has fetched the panel, which Start guarantees.
 */
using System;
using UnityEngine;
using vim4;
using System.Collections.Generic;
using vib;
using System.Linq;

using aux;

using ui.common;

using xiJson = JsonFx.Json;
using JsonFx.Json;
using ui.popup;
using ui.prompting;
using ij = ui.info.Job;
using ik = ui.info;
using il = ui.info.Log;

using IDocument = vib.Project.IDocument;
using ViewPoint = vib.Project.ViewPoint;
using DocumentChange = vib.Project.DocumentChange;

namespace ui.panel {
	[ RequireComponent( typeof( ViewPointsPanel ) ) ]
	public sealed class ViewPointsListBuilder : AsynchronousListBuilder
	{
		#region Initialization

		protected override void BuildInternal()
		{
			var project = ProjectOpener.Instance.LoadedProject;
			if( project == null )
				return;

			project.Prj4_GetViewPoints();
		}

		#endregion


		#region Private Functions

		void Add( List<IDocument> items )
		{
			// Where is lazy, so Count() is what runs Add on each item and creates the models. Any
			// second enumeration would add them again.
			var __new = items.Where( Add );
			if( __new.Count() > 0 )
			{
				Controller.ReorderElements();
				Controller.Refresh();
			}
		}

		void Remove( List<IDocument> items )
		{
			var __removed = items.Where( Remove );
			if( __removed.Count() > 0 )
			{
				Controller.Refresh();
			}
		}

		/// <summary>
		/// Returns true only when a model was created. A non-ViewPoint document, a null model or a
		/// thrown exception gives false, and the exception is logged.
		/// </summary>
		bool Add( IDocument _item )
		{
			var item = _item as ViewPoint;
			if( item == null )
				return false;

			try
			{
				ViewPointModel viewPoint = Controller.CreateViewPoint( item, item.sViewPoint );
				if( viewPoint == null )
					return false;

				var isSceneLoaded = SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsSceneLoaded;

				if( isSceneLoaded && viewPoint.IsHome )
				{
					viewPoint.FireAction( EventModifiers.None, true );
				}

				return true;
			}
			catch( Exception ex )
			{
				Debug.LogException( ex );
				return false;
			}
		}

		bool Remove( IDocument _item )
		{
			var item = _item as ViewPoint;
			if( item == null )
				return false;

			try
			{
				var viewPoint = Controller.Find( item.sViewPoint.guid );
				var result = Controller.RemoveElement( viewPoint );
				if( result == false )
				{
					// The title is the last element of the document path.
					Debug.LogWarning( "Can't find and remove sheet from gallery: " + item.sViewPoint.guid + ", Title: " + item.path[ item.path.Count - 1 ] );
				}
				return result;
			}
			catch( Exception ex )
			{
				Debug.LogException( ex );
				return false;
			}
		}

		void Change( List<DocumentChange> list )
		{
			foreach( var item in list )
			{
				var viewpoint = item.doc as ViewPoint;
				if( viewpoint == null )
					continue;

				Controller.UpdateData( viewpoint.sViewPoint );
			}
		}

		void ChangeHome( ViewPoint data )
		{
			// A null home is looked up with an empty guid, so the panel's local home becomes
			// whatever Find returns for that.
			var guid = data == null ? string.Empty : data.sViewPoint.guid;
			Controller.HomeViewPointLocal = Controller.Find( guid );
		}

		#endregion


		#region AsynchronousListBuilder

		public override void Connect()
		{
			RevisionControl.Instance.Prj4_AddedDocuments	+= Add;
			RevisionControl.Instance.Prj4_RemovedDocuments	+= Remove;
			RevisionControl.Instance.Prj4_ChangedDocuments	+= Change;

			RevisionControl.Instance.Prj4_ChangedHomeViewPoint += ChangeHome;

			SceneLoader.Instance.SceneLoaded +=
				( string scene ) =>
				{
					Build();

					if( Controller.HomeViewPoint != null )
					{
						Controller.HomeViewPoint.FireAction( EventModifiers.None, true );
					}
				};

			// Shows the panel's progress indicator while a build is active and hides it when the
			// build ends.
			BuildActivated +=
				( bool activated ) =>
				{
					if( activated )
						Controller.ActivateProgressIndicator();
					else
						Controller.DeactivateProgressIndicator();
				};
		}

		public override void Disconnect()
		{
		}

		#endregion


		#region MonoBehaviour

		ViewPointsPanel Controller;

		void Awake()
		{
			Controller = GetComponent< ViewPointsPanel >();
		}

		void Start()
		{
			Connect();
		}

		#endregion
	}
}
