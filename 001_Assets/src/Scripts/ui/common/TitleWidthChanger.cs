/*
 * Resizes an Element's width to fit its localized text. It recomputes in Start, on every
 * OnLocalizedTitleWasChanged while enabled, and on edits in the editor.
 */
using UnityEngine;

namespace ui.common {
	/// <summary>
	/// Changing width of holder in iGUI
	/// used when need to align elements dynamically by text lenght 
	/// </summary> 
	[RequireComponent(typeof(Element))]
	[ExecuteInEditMode]
	public class TitleWidthChanger : MonoBehaviour {

		[SerializeField]
		float borders;

		[SerializeField]
		float maxWidth;

		[SerializeField]
		bool refreshParent;
		
		[SerializeField]
		Element alignReference;

		GUIContent content;
		Element holder;

		protected virtual void Awake() {
			holder = GetComponent<Element>();
			content = new GUIContent();
		}

		protected virtual void Start() {
			Refresh(holder.LocalazedText);
		}

		protected virtual void OnEnable () {
			if(holder == null)
				holder = GetComponent<Element>();
			holder.OnLocalizedTitleWasChanged += Refresh;
		}

		protected virtual void OnDisable () {
			holder.OnLocalizedTitleWasChanged -= Refresh;
		}

		protected virtual void Refresh(string text) {
			content.text = text;
			var textSize = holder.Style.CalcSize(content);
			// Example: text 80 wide, margins 5 + 5 and borders 10 give 110. An alignReference 120
			// wide raises it to 120, so aligned titles share a width. A maxWidth of 100 then caps
			// it, while a maxWidth of 0 means no cap.
			float newWidth = textSize.x + holder.margin.left + holder.margin.right + 2 * borders;

			float expectedWidth = alignReference != null && alignReference.rect.width > newWidth ? alignReference.rect.width : newWidth;
			
			float resWidth = maxWidth > 0 ? Mathf.Min (expectedWidth, maxWidth) : expectedWidth;
			
			if(Mathf.Approximately(holder.positionAndSize.width, resWidth))
				return;

			holder.positionAndSize.width = resWidth;

			// In play mode the full rect is refreshed, and optionally the container too, so
			// siblings reflow. In edit mode only the element itself is refreshed.
			if(Application.isPlaying) {
				holder.refreshRect();
				if(refreshParent && holder.container != null)
					holder.container.refreshRect();
			}
			else
				holder.refreshRectSelf();

			// Clipped text is recomputed for the new width.
			if(holder.Style.clipping == TextClipping.Clip)
				holder.RefreshVisibleText();
		}

		[ContextMenu ("Refresh")]
		protected virtual void OnValidate() {
			if(holder == null) return;
			Refresh(holder.LocalazedText);
		}
	}
}
