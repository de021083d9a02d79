/*
 * Lays out a container's items in one horizontal row sized to the screen width. Items with a
 * Shrinker start at their minimalSize and share all the spare width equally. Other items keep
 * their own width. Initialize sorts the items once, and Rearange runs again on resolution changes
 * and, one frame late, on TicketChanged.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using iGUI;
using aux;
using application.common;

namespace ui.common 
{
	/// <summary>
	/// Распределяет элементы одной строкой, основываясь на iGUI раскладки Vertical
	/// Каждый элемент может регулироватсья на сколько ему позволено потесниться.
	/// Для регулировки влияния оставте Shrinker как компоненту и выйставьте необходимое minimalSize
	/// Растяжение элементов только на максимальный размер минимального(respect minimalSize)
	/// </summary> 
	[RequireComponent(typeof(iGUIContainer))]
	[ExecuteInEditMode]
	public class ShrinkHorizontalGroup : MonoBehaviour
	{

		iGUIContainer Holder;
		List<Shrinker> shrinkers = new List<Shrinker>();
		List<iGUIElement> nonShrinkers = new List<iGUIElement>();
		
		/// <summary>
		/// Only items present at this call are sorted. Items added later are ignored until
		/// Initialize runs again.
		/// </summary>
		void Initialize()
		{
			Holder = GetComponent<iGUIContainer>();
            Holder.layout = iGUILayout.Horizontal;

			shrinkers.Clear();
			nonShrinkers.Clear();
			
			foreach(var item in Holder.items)
			{
				var shrinker = item.GetComponent<Shrinker>();
				if(shrinker != null)
					shrinkers.Add(shrinker);
				else
					nonShrinkers.Add(item);
            }
        }

        void Start()
		{
			Initialize();
			Rearange();
		}
		
		void OnEnable()
		{
			if(Application.isEditor && !Application.isPlaying)
				return;
            
			Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
            Singleton<RevisionControl>.Instance.TicketChanged += HandlerTicketWasChanged;
        }
		
		void OnDisable()
		{
			if(Application.isEditor && !Application.isPlaying)
				return;
            
			Events.Unsubscribe<ResolutionChange>(HandlerResolutionWasChanged);
			if(Singleton<RevisionControl>.Instance != null)
                Singleton<RevisionControl>.Instance.TicketChanged -= HandlerTicketWasChanged;
        }
		
		void HandlerResolutionWasChanged(ResolutionChange e)
		{
			Rearange();
		}
		
		void HandlerTicketWasChanged(amazon.lib.ITicket ticket)
		{
			StartCoroutine(RearangeWithDelay());
        }
		
		System.Collections.IEnumerator RearangeWithDelay()
		{
            yield return null;
			Rearange();
		}
		
		[ContextMenu("Rearange")]
		void Rearange()
		{
			if (shrinkers == null || shrinkers.Count == 0)
                return;
			
			// просчитать новый размер каждого элемента
			float minWidth = 0.0f;
			foreach(var shrinker in shrinkers)
				minWidth += shrinker.minimalSize.x;
			
			float nonShrinkerWidth = 0.0f;
			foreach(var element in nonShrinkers)
				nonShrinkerWidth += element.positionAndSize.width;
			
			// Example: screen 800, padding 10 + 10, shrinker minimums 100 and 200, other items
			// 180. That gives amount 780, minAmount 480 and diff 300. Each shrinker gets 150 more,
			// ending at 250 and 350.
			float minAmount = minWidth + nonShrinkerWidth;
			float amount = UnityHelpers.ScreenWidth - Holder.padding.left - Holder.padding.right;
			float diff =  amount - minAmount;
			// When the row does not fit, diff is negative and extraStretch is 0. Shrinkers then
			// stay at minimalSize and never go below it.
			float extraStretch = diff > 0 ?  diff / shrinkers.Count : 0.0f;

			foreach (var shrinker in shrinkers) {
				var newSize = shrinker.minimalSize;
                newSize.x += extraStretch;
				shrinker.Resize(newSize);
			}

			// In the editor outside play mode, only the shrinkers resize themselves; the container
			// is not refreshed.
			if(!Application.isEditor || Application.isPlaying)
				Holder.refreshRect();
		}

		void OnValidate ()
		{
			// OnValidate can run before Start, so the item lists are built on first use.
			if(Holder == null)
				Initialize();
			
			Rearange();	
		}
	}
}
