/*
 * Holds one revision's data and display flags, and attaches a pooled RevisionView only while its
 * row is visible. Repaint(y, width) spawns a view when needed and positions it. Repaint() only
 * updates an existing view after the data or state changes. Release recycles the view. A spawned
 * view's clicks are routed to OnWasSelected and OnWasOpened, and are unhooked before recycling so
 * a reused view never reports for an old model.
 */
using System;

using UnityEngine;

namespace ui.screens.revisions
{
	using amazon.lib;
	using common;
	using aux;

	public sealed class RevisionModel
	{
		public event Action<RevisionModel> OnWasSelected;
		public event Action OnWasOpened;

		private RevisionModel.RawData _raw;
		private RevisionModelStateEnum _state;

		private readonly iGUI.iGUIElement holder;
		private readonly RevisionView viewPrefab;
		private RevisionView _view;

		public RevisionModel(RevisionModel.RawData raw, iGUI.iGUIElement parent, RevisionView prefab)
		{
			this.holder = parent;
			this.viewPrefab = prefab;
			// The Raw setter repaints, which does nothing here because no view exists yet.
			this.Raw = raw;
		}

		public RawData Raw
		{
			get { return _raw; }
			private set
			{
				if (_raw == value)
					return;
				
				_raw = value;

				Repaint();
			}
		}

		public long Revision
		{
			get { return Raw.Revision; }
		}

		public string Author
		{
			get { return Raw.Author; }
		}

		public DateTime Date
		{
			get { return Raw.Date; }
		}

		public string Version
		{
			get { return Raw.Version; }
		}

		public RevisionModelStateEnum State
		{
			get { return _state; }
			set
			{
				if (_state == value)
					return;

				_state = value;

				Repaint();
			}
		}

		public int Order { get; set; }

		public void Repaint(float y, float width)
		{
			if (View == null)
				View = Spawn();

			View.Refresh(this.Revision, this.State, this.Author, this.Date, y, width, Order);
		}

		public void Repaint()
		{
			if (View == null)
				return;

			View.Refresh(Revision, State, Author, Date);
		}

		public void Release()
		{
			// The View setter unhooks and recycles the old view. Releasing twice is a no-op.
			View = null;
		}

		private void Select()
		{
			if (OnWasSelected != null)
				OnWasSelected(this);
		}

		private void Open()
		{
			if (OnWasOpened != null)
				OnWasOpened();
		}

		public RevisionView View
		{
			get { return _view; }
			private set
			{
				if (_view == value)
					return;

				if (_view != null)
				{
					// Detaches the view and removes this model's handlers before the view returns
					// to the pool.
					_view.transform.parent = null;
					_view.OnSingleClick -= Select;
					_view.OnDoubleClick -= Open;
					_view.Recycle();
				}

				_view = value;
			}
		}

		private RevisionView Spawn()
		{
			RevisionView current = viewPrefab.Spawn(holder.transform);
			// Reset clears subscribers left by a previous owner before this model adds its own.
			current.Reset();

			// Debug name. For example, Order 3, revision 12 and author "x" give "3#12.x".
			current.name = string.Format("{0}#{1}.{2}", Order, this.Revision, this.Author);

			current.OnSingleClick += Select;
			current.OnDoubleClick += Open;

			return current;
		}

		#region Raw
		public class RawData
		{
			public long Revision;
			public string Author;
			public DateTime Date;
			public string Version;
		}
		#endregion

	}
}
