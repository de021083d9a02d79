/*
 * In-memory IVisualTabModel with no storage. Each setter ignores an unchanged value; otherwise it
 * stores the value, sets IsChanged and raises OnModelWasChanged.
 */
using System;
using vib;
using threading;

namespace project.settings
{
	public sealed class TestVisualTabModel : IVisualTabModel
	{
		string _waterMarkPath;
		bool _isSketchModeActive;
		int _sketchModeColor;
		LineWidthEnum _linwWidth;
		bool _doesRetainBackground;
		bool _areShadowsActive;
		
		public event Action OnModelWasChanged;
		
		public string WatermarkFilePath
		{
			get { return _waterMarkPath;}

			set 
			{
				// The comparison ignores case, so a path differing only in case counts as
				// unchanged.
				if ( string.Compare( _waterMarkPath, value, true)== 0)
				{
					return;
				}
				
				_waterMarkPath = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}	

		public bool IsSketchModeActive
		{
			get { return _isSketchModeActive;}
			
			set 
			{ 
				if ( _isSketchModeActive == value )
				{
					return;
				}
				
				_isSketchModeActive = value;			
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}		
		
		public int SketchModeColor{
			get {return _sketchModeColor;}set{ 
				if ( _sketchModeColor == value )
				{
					return;
				}								
				_sketchModeColor = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}
		
		public LineWidthEnum SketchModeLineWidth {
			get {return _linwWidth;} set{ 
				if ( _linwWidth == value)
				{
					return;
				}
				_linwWidth = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}
		
		public bool DoesRetainBackground{
			get {return _doesRetainBackground;}
			set{ 
				if ( _doesRetainBackground == value)
				{
					return;
				}							
				_doesRetainBackground = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}

		public bool AreShadowsActive
		{
			get { return _areShadowsActive;}
			set
			{
				if ( _areShadowsActive == value)
				{
					return;
				}
				_areShadowsActive = value;
				IsChanged = true;
				FierOnModelWasChanged();
			}
		}
		
		private void FierOnModelWasChanged()
		{
			if ( OnModelWasChanged != null)
			{
				OnModelWasChanged();
			}
		}
		bool _isChanged;
		/// <summary>
		/// Once set, the flag stays true even if the values return to their originals, until
		/// ApplyChanges or Revert clears it.
		/// </summary>
		public bool IsChanged
		{
			get {
				return _isChanged;
			}
			private set {
				if ( _isChanged == value)
				{
					return;
				}
				_isChanged = value;
			}
		}
		
		/// <summary>
		/// The null process makes the caller take its path for an apply with nothing asynchronous
		/// to wait for.
		/// </summary>
		public vibAsyncProcess ApplyChanges()
		{
			IsChanged = false;
			FierOnModelWasChanged();
			
			return null;
		}
		
		/// <summary>
		/// The current values are kept; only the flag is cleared and listeners are notified.
		/// </summary>
		public void Revert()
		{
			IsChanged = false;			
			FierOnModelWasChanged();
		}
	}
}
