/*
 * Base for gallery filter components: subclasses decide matching and activity and call
 * FireOnFilterValueChanged when their values change. OrderID is set to one in Awake, while
 * GalleryScreen creates its search request with zero.
 */
namespace ui.screens.gallery.mvc
{
	using UnityEngine;
	using System;
	using aux;
	
	abstract public class GalleryFilters : MonoBehaviour, FilterRequest<GalleryElementModel>
	{
		public event Action OnFilterValueChanged = null;
		
		abstract public bool AreFiltersPresent { get; }
		abstract public bool IsActive { get; }
		public virtual string NoMatchesFoundMessage { get { return UserText.NoMatchesFound; } }
		
		virtual protected void Awake() 
		{
			OrderID = 1;
		}
		
		virtual protected void Start() {}
		
		public int OrderID {
			get;
			set;
		} 
		
		abstract public bool MatchFilter (GalleryElementModel item);
	
		protected void FireOnFilterValueChanged()
		{
			if(OnFilterValueChanged != null)
				OnFilterValueChanged();
		}
	}
}
