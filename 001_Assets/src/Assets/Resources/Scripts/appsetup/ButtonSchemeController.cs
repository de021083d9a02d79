/*
 * Copies the selected colour scheme's background colours onto the attached Button's colour
 * transitions, once at Start and again whenever the component is edited in the inspector.
 */
using UnityEngine;
using UnityEngine.UI;
using iHelper;

namespace ui5
{	
	[RequireComponent(typeof(Button))]
	public class ButtonSchemeController : ui.SchemeControllerBase
	{		
	
		#region UNITY	

		Button button;
		
		void Awake()
		{
			button = GetComponent<Button>();
		}
		
		void Start ()
		{		
			UpdateScheme();
		}		
		
		/// <summary>
		/// In the editor OnValidate can run before Awake, so the button is fetched here as well.
		/// </summary>
		void OnValidate()
		{		
			if ( button == null)
			{				
				button = GetComponent<Button>();
			}			

			UpdateScheme();	
		}
		
		#endregion

		#region EXTERNAL FUNCTIONS

		void UpdateScheme()
		{
			if ( button == null)
			{
				return;
			}
			ColorSchemeData data;

			// If the scheme is not found in colorSchemes, the button keeps its current colours.
			if ( colorSchemes.TryGetValue( colorScheme, out data))
			{	
				// ColorBlock is a struct, so the copy is edited and then assigned back to the
				// button.
				ColorBlock cb = button.colors;
				
				cb.normalColor = data.background.normalColor;

				// The hover colour is used for both the highlighted and the pressed state, and the
				// passive colour for the disabled state.
				cb.highlightedColor = data.background.hoverColor;
				cb.pressedColor = data.background.hoverColor;;
				
				cb.disabledColor = data.background.passiveColor;	
				
				button.colors = cb;			
			}					
		}

		#endregion
	}
}
