/*
 * Gives a room's label text: the name of its collider definition, or an empty string when the
 * definition or its name is missing.
 */
namespace aux
{
	public static partial class TypeHelper
	{
		// the text of a room's label in the scene and on the minimap: the room object's name
		public static string GetRoomName(this SceneBuilder2.ObjectColliderMem room)
		{
			var def = room.GetColliderDef();
			return def == null || def.name == null ? string.Empty : def.name;
		}
	}
}
