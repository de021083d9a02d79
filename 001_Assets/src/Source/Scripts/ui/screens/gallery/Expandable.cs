/*
 * Animates a filter section's height between the collapsed row height and a height passed to
 * Expand. It maps the Animatable base's original state onto Collapsed and supplies the From and
 * Target heights for the animation.
 */
using System;

using UnityEngine;

using aux;
using application.logic;
using ui.common;

namespace ui.screens.gallery{
	public abstract class Expandable : Animatable {	
		[NonSerialized]
		private bool _collapsed = true;
		private float collapsedHeight = CategoryOfFilterView.Height;
		private float expandedHeight = CategoryOfFilterView.Height;

		protected override bool			HideInOriginalState		=> false;	
		protected override bool			_originalState {
			get {
				return this._collapsed;
			}
			
			set {
				this._collapsed	= value;
			}
		}
		
		public bool						Collapsed
		{
			get
			{
				return this.OriginalState;
			}
			set
			{
				this.OriginalState	= value;
			}
		}

		public virtual void Expand(float height)
		{
			this.expandedHeight	= height;
			
			this.Collapsed = false;
		}
		
		/// <summary>
		/// Gives the opposite end from TargetHeight. After Expand(200), From is 48 and Target is
		/// 200, and setting Collapsed back to true swaps them.
		/// </summary>
		protected float FromHeight {
			get	{
				return this.Collapsed ? this.expandedHeight : this.collapsedHeight;
			}
		}
		
		protected float TargetHeight {
			get	{
				return this.Collapsed ? this.collapsedHeight : this.expandedHeight;
			}
		}
		
		
		protected override object		From	=> this.FromHeight;		
		protected override object 		Target	=> this.TargetHeight;

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
			if(to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX) {
				return;
			}
		}
	}
}
