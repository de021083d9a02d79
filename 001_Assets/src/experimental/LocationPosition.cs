/*
 * Copies the two coordinates out of a LocationInfo, widening its float values to double.
 */
using UnityEngine;

/// <summary>A device's place on the earth (degrees), as the location service last read it.</summary>
public struct LocationPosition
{
	public double Latitude;
	public double Longtitude;

	public LocationPosition(LocationInfo info)
	{
		Latitude = info.latitude;
		Longtitude = info.longitude;
	}
}
