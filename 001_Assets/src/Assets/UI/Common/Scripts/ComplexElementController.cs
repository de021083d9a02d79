/*
 * Copies a StyleController's label color, background color, font and font size onto dependent
 * elements. Start takes the required StyleController, subscribes to its change events and pushes
 * the current values of its VisibleElement once; OnDestroy unsubscribes. It also runs in edit
 * mode, so dependents follow style edits in the editor.
 */
using UnityEngine;

namespace ui.common
{
	[RequireComponent(typeof(StyleController)), ExecuteInEditMode]
	public class ComplexElementController : MonoBehaviour
	{
		protected StyleController controller;
		
		[SerializeField]
		private Element[] dependensies;
		
		public ComplexElementController() : base()
		{
		}
		
		
		protected virtual void Start()
		{
			controller = GetComponent<StyleController>();
			controller.ColorsChanged += UpdateColor;
			controller.FontChanged += UpdateFont;
			UpdateColor(controller.VisibleElement.labelColor, controller.VisibleElement.backgroundColor);
			UpdateFont(controller.VisibleElement.Style.font, controller.VisibleElement.Style.fontSize);
		}
		
		
		private void OnDestroy()
		{
			// The object can be destroyed before Start has assigned controller.
			if (controller == null)
			{
				return;
			}
			controller.ColorsChanged -= UpdateColor;
			controller.FontChanged -= UpdateFont;
		}
		
		
		private void UpdateColor(Color labelColor, Color backgroundColor)
		{
			if (dependensies == null)
			{
				return;
			}
			for (var i = 0; i < dependensies.Length; i += 1)
			{
				// Null entries are skipped, so the serialized array may have gaps.
				if (dependensies[i] == null)
				{
					continue;
				}
				dependensies[i].backgroundColor = backgroundColor;
				dependensies[i].LabelColor = labelColor;
			}
		}
		
		
		private void UpdateFont(Font font, int fontSize)
		{
			foreach (var element in this.dependensies)
			{
				if (element == null)
				{
					continue;
				}
				element.Style.font = font;
				element.Style.fontSize = fontSize;
			}
		}
	}
}
