/*
 * Toggle whose Button, found on this object or else among its children, forwards clicks to
 * clickCallback and mirrors the toggle's interactable state.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace ui5
{
	public class ButtonToggle5 :  ToggleInteractable5
	{
	
		#region fields
		
		Button _button;
		
		#endregion

		#region properties
		
		public event Action clickCallback;
		
		/// <summary>
		/// The first component found is cached; a later lookup happens only while the cache is
		/// still null.
		/// </summary>
		Button button{
			get{
				if ( _button == null)
				{
					_button = GetComponent<Button>();
				}

				if ( _button == null)
				{
					_button = GetComponentInChildren<Button>();
				}

				return _button;
			}
			set{
				_button = value;
			}
		}
		
		public RectTransform Rect
		{
			get
			{
				return button.transform as RectTransform;
			}
		}
		
		#endregion
		
		protected override void OnValidate()
		{
			base.OnValidate();
		}		
		
		protected override void Awake()
		{
			base.Awake();
		
			button.onClick.AddListener( OnClick);			
		}
		
		void OnClick ()
		{
			if ( clickCallback != null)
			{
				clickCallback();
			}
		}
		
		protected override void RefreshView()
		{
			// This checks the field rather than the property, so nothing happens until the button
			// has been looked up once, which Awake does.
			if ( _button == null)
			{
				return;			
			}
			
			button.interactable = _interactable;
		}
	}
}
