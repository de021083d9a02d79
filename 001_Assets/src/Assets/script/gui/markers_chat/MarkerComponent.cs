/*
 * Pairs a scene marker object (overrides.Marker) with its vim.Marker data record.
 */
using vim;
using Marker = overrides.Marker;

public class MarkerComponent 
{
    public Marker gameObj;
    public vim.Marker data;

    public MarkerComponent(Marker goMarker, vim.Marker markerData)
    {
        gameObj = goMarker;
        data = markerData;
    }
}
