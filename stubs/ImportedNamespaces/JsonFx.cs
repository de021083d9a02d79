// Stand-in for the JsonFx library: 001 imports JsonFx.Json (NetworkClient, ViewPointsListBuilder, GUIMarkerChat,
// SceneBuilder2) and aliases JsonFx.Json.JsonReader (Sheet2SceneButtons) but calls none of its members.
namespace JsonFx.Json
{
	/// <summary>
	/// An empty class; it has no members.
	/// </summary>
	public class JsonReader
	{
	}
}
