/*
 * Filter requests for marker lists. MarkerFilterRequest and SheetMarkerFilterRequest run the same
 * text search over different item types. An inactive request matches everything; otherwise the
 * lowercased search string must appear in the marker's Id text or its lowercased notNullTitle.
 * CustomMarkerFilterRequest hands each item to a predicate supplied by the caller and always
 * reports itself active.
 */
using System;
using aux;
using Common;
using vim;

internal class MarkerFilterRequest : SearchRequest<MarkerElement2> // an implementation, which checks if given MarkerElement2 fits some filter
{
	public MarkerFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
		: base(view, orderId) {}

    public override bool MatchFilter(MarkerElement2 item)
	{
		if (!IsActive)
			return true;

		Marker marker = item.markerComponent.data;
		string stringToCompare = StringRequest.ToLower();

		// This is a substring test, so the request "12" also matches a marker whose Id text is
		// "112".
		return marker.Id.ToString().Contains(stringToCompare) ||
				marker.notNullTitle().ToLower().Contains(stringToCompare);
	}
}

internal class CustomMarkerFilterRequest : FilterRequest<MarkerElement2> // an implementation used for checking if given object matched custom function
{
	/// <summary>
	/// The empty handler means the event can be raised without a null check.
	/// </summary>
	public event Action OnFilterValueChanged = () => {};

	Func<MarkerElement2, bool> checker;
	public CustomMarkerFilterRequest(Func<MarkerElement2, bool> checker)
	{
		this.checker = checker;
	}

	public bool IsActive
	{
		get { return true; }
	}

	public bool MatchFilter(MarkerElement2 item) { return checker(item); }
	public int OrderID {get;set; }
}

internal class SheetMarkerFilterRequest : SearchRequest<SheetMarkers.SheetMarker>
{
	public SheetMarkerFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
		: base(view, orderId) {}

	public override bool MatchFilter(SheetMarkers.SheetMarker item)
	{
		if (!IsActive)
			return true;

		var marker = item.comp.data;
		var stringToCompare = StringRequest.ToLower();

		// The same search as MarkerFilterRequest, but the marker is reached through the sheet
		// marker's comp.
		return marker.Id.ToString().Contains(stringToCompare) ||
				marker.notNullTitle().ToLower().Contains(stringToCompare);
	}
}
