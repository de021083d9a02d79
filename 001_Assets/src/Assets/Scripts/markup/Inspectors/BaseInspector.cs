/*
 * Shared base for inspector panels. It finds the Area holder, shows or hides it according to
 * whether a model is set, refreshes whenever the holder is enabled, and turns close and delete
 * clicks into events.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using iGUI;

using ui.common;
using iGUIEditor;

namespace markup
{
	public class BaseInspector : MonoBehaviour, IInspector
	{
		/// <summary>
		/// Both events start with an empty handler, so firing them with no subscriber never throws.
		/// </summary>
		public event Action OnWantsToBeClosed = ()=>{};
		public event Action OnDelete = ()=>{};


		[SerializeField]
		protected Element deleteTopBorder;

		[SerializeField]
		protected Element delete;

		[SerializeField]
		protected Element close;


		#region Private Variables

		protected Area holder;

		#endregion

		#region Public Properties

		public virtual IInspectorModel Model{get;set;}

		public virtual bool IsVisible {
			get {
				return holder.enabled;
			}
			set {
				holder.setEnabled(value);
			}
		}

		#endregion Public Variables

		#region MonoBehaviour Methods

		protected virtual void Awake()
		{
			holder = GetComponent<Area>();
			holder.enableCallback+=
				delegate(iGUIElement e) {

					Refresh();

 				};


			close.clickCallback+=
 				delegate {
					FireOnWantsToBeClosed();
				};

			delete.clickCallback+=
 				delegate {
					FireOnDelete();
				};
		}

		public virtual void Show(IInspectorModel model)
		{
			Model = model;

			// If the panel was hidden, enabling the holder triggers the enableCallback refresh. If
			// it was already visible, Refresh is called here directly.
			var wasVisible = IsVisible;
			IsVisible = (Model != null);
			if(wasVisible == IsVisible && IsVisible)
				Refresh();
		}

		public void ForceRefresh()
		{
			Refresh();
		}

		protected virtual void Refresh()
		{
		}

		#endregion MonoBehaviour Methods


		#region Public Methods

		public virtual System.Collections.Generic.List<iGUI.iGUIElement> GetComboboxes()
		{
			return new System.Collections.Generic.List<iGUI.iGUIElement>() ;
		}

		#endregion


		#region Private Methods

		private void FireOnWantsToBeClosed()
		{
			OnWantsToBeClosed();
		}

		private void FireOnDelete()
		{
			OnDelete();
		}

		/// <summary>
		/// Used by subclasses to make delete and its border passive while a dropdown is open.
		/// </summary>
		protected void ToogleDeletePassive(bool isBlocked)
		{
			deleteTopBorder.Passive = isBlocked;
			delete.Passive = isBlocked;
		}
		#endregion

	}
}
