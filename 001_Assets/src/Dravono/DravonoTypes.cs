// The value types the Dravono events carry (ContoursEvent, SendContourSettings, the day light, application and
// screenshot events). Members are those the events name, and for the line types the four line textures that
// MaterialLineSettings holds; CT_TOTAL is the count that marks "no contour type".

public enum CONTOUR_LINE_TYPE
{
	/// <summary>
	/// Members number 0 to 3 in the order written.
	/// </summary>
	CLT_DOTTED,
	CLT_DASHED,
	CLT_SOLID,
	CLT_STROKE,
}

public enum CONTOUR_TYPE
{
	/// <summary>
	/// Being the only member, CT_TOTAL is 0 and the default value, so a field never set already
	/// reads as no contour type.
	/// </summary>
	CT_TOTAL,
}

public enum DayTimeType
{
	eMorning,
}

public enum SeasonType
{
	eSummer,
}

public enum AppMode
{
}

public enum AppState
{
}

public enum PathMacroNames
{
	CurrentProjectFolder,
}
