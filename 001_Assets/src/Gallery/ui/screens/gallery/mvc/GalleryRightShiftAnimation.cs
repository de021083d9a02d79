/*
 * Animates the right margin of the holder between an expanded and a collapsed value. Collapsed is
 * the animation's original state. SetFrom and SetTarget apply the margins, and SetTarget also
 * refreshes the gallery so it lays out at the new width.
 */
namespace ui.screens.gallery.mvc
{
	using UnityEngine;

	using ui.common;
	using application.logic;

	sealed public class GalleryRightShiftAnimation : Animatable
	{
		[SerializeField] private bool _collapsed = false;
	    [SerializeField] int expandedMargin = 0;
	    [SerializeField] int collapsedMargine = 0;
		
		[SerializeField]
		private GalleryScrollView controller = null;
		
		protected override bool _originalState { 
			get {return _collapsed;}
			set {_collapsed = value;}
		}
		
		public bool Collapsed {
			get {return OriginalState;}
			set {OriginalState = value;}
		}
	    
	    /// <summary>
	    /// From is always the opposite of Target: when collapsing, the margin goes from
	    /// expandedMargin to collapsedMargine, and when expanding it goes the other way.
	    /// </summary>
	    int FromMargin { 
	    	get { return !Collapsed ? this.collapsedMargine : this.expandedMargin;}
	    }
	    
		int TargetMargin { 
			get { return Collapsed ? this.collapsedMargine : this.expandedMargin;}
		}
	    
	    /// <summary>
	    /// A single shared RectOffset is reused, so setMargin receives the same instance on every
	    /// call.
	    /// </summary>
	    static RectOffset _tmpRectOffset = new RectOffset();
		protected override bool HideInOriginalState { get { return false; } }
	    protected override object From {get{ return FromMargin;}} 
	    protected override object Target {get{return TargetMargin;}}

	    
	    protected override void SetFrom ()
	    {
			updateMargin( FromMargin );
	    }
	    
	    protected override void SetTarget ()
	    {
			Holder.setMargin(makeRectOffset(TargetMargin));
		    controller.Refresh ( false );
	    }
	    
	    private void updateMargin(int margin){
	        Holder.margin.right = margin;
	    }
	
	    private RectOffset makeRectOffset(int right){
	        _tmpRectOffset.right = right;
	        return _tmpRectOffset;
	    }
	
		protected override void Awake ()
		{
			base.Awake ();
			// The update method is named by a string, so updateMargin has to keep this exact name.
			onUpdateName = "updateMargin";
		}
		
		
		protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to)
		{
			if(to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX ) return;
			// Leaving the sheets gallery expands the margin again; message and modal boxes leave
			// it as it is.
			if( to != ScreensEnum.SHEETS_GALLERY_SCREEN ) Collapsed = false;
		}
	}
}
