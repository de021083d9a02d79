/*
 * Resizes its holder to fit the holder's visible children. Refresh runs when the holder is about
 * to refresh its rect, but only in play mode or a built player. It computes Width and Height from
 * the children and writes them back, and refreshes the holder only if a size actually changed.
 * Width sums the child widths and Height sums the child heights. Each also adds margins, padding
 * and per-item spacing, and neither goes below minimalSize.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
	public class ui3ContentSizeFitter : AreaController
	{
		[SerializeField] protected Vector2 minimalSize;
		[SerializeField] private bool fitByX = true;
		[SerializeField] private bool fitByY = true;
		
		protected override void OnEnable()
		{
			if (Holder != null) { 
				// In edit mode outside play no subscription is made, so sizes change only through
				// the context menu.
				if (!Application.isEditor || Application.isPlaying)
					Holder.OnRectWillRefresh += Refresh;
			}
		}
		
		protected override void OnDisable()
		{
			if (Holder != null) { 
				if (!Application.isEditor || Application.isPlaying)
					Holder.OnRectWillRefresh -= Refresh;
			}
		}
		
		[ContextMenu("Refresh")]
		protected virtual void Refresh()
		{
			if (!isActiveAndEnabled || Holder == null)
				return;

			bool needToRefreshSelf = false;
			float width = Width;
			// The approximate comparison avoids a rect refresh over tiny float differences.
			if (!Mathf.Approximately(Holder.positionAndSize.width, width))
			{
				Holder.positionAndSize.width = width;
				needToRefreshSelf = true;
			}
			
			float height = Height;
			if (!Mathf.Approximately(Holder.positionAndSize.height, height))
			{
				Holder.positionAndSize.height = height;
				needToRefreshSelf = true;
			}
			if (needToRefreshSelf)
				Holder.refreshRectSelf();
		}
		
		float Width
		{
			get
			{
				if (Holder == null) 
					return 0;
				
				if (!fitByX)
					return Holder.positionAndSize.width;

				int count = 0;
				float width = Holder.margin.left + Holder.margin.right + Holder.padding.left + Holder.padding.right;
				for (int i = 0; i < Holder.itemCount; ++i)
				{
					iGUIElement item = Holder.items[i];
					// Inactive children, and children whose ui3ElementLayout sets ignore, add
					// nothing to the size.
					if (item == null || !item.isActiveAndEnabled)
						continue;
					
					ui3ElementLayout layout = item.GetComponent<ui3ElementLayout>();
					if (layout != null && layout.ignore)
					{
						continue;
					}
					count++;
					float itemWidth = item.rect.width; 
					width += itemWidth;
				}
				if (count > 0) {
					// Every counted item gets a left margin and every gap gets a right one: 3
					// items with left 4 and right 2 add 12 + 4 = 16.
					int enlargedMargin = Holder.itemsMargin.left * count + Holder.itemsMargin.right * (count - 1);
					width += enlargedMargin;
				}
				return Mathf.Max(minimalSize.x, width);
			}
		}
		
		float Height
		{
			get
			{
				if (Holder == null) 
					return 0;
				
				if (!fitByY)
					return Holder.positionAndSize.height;
				
				int count = 0;
				float height = Holder.margin.top + Holder.margin.bottom + Holder.padding.top + Holder.padding.bottom;
				for (int i = 0; i < Holder.itemCount; ++i)
				{
					iGUIElement item = Holder.items[i];
					if (item == null || !item.isActiveAndEnabled)
						continue;
					
					ui3ElementLayout layout = item.GetComponent<ui3ElementLayout>();
					if (layout != null && layout.ignore)
					{
						continue;
					}
					count++;
					float itemHeight = item.rect.height; 
					height += itemHeight;
				}
				if (count > 0)
				{
					height += Holder.itemsMargin.top * count + Holder.itemsMargin.bottom * (count - 1);
				}
				return Mathf.Max(minimalSize.y, height);
			}
		}
		
		protected override void OnValidate()
		{
			base.OnValidate();
		}
		
		[ContextMenu("Refresh and update minimal size")]
		protected virtual void RefreshAndUpdateMinimalSize()
		{
			if (Holder == null)
				Initialize();
			
			// Zeroing the minimum first lets Refresh measure the bare content size, which then
			// becomes the new minimum.
			minimalSize.x = 0;
			minimalSize.y = 0;
			Refresh();
			minimalSize.x = Holder.positionAndSize.width;
			minimalSize.y = Holder.positionAndSize.height;
		}
	}
}
