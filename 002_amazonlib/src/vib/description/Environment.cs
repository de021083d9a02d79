// Kinds of the scene description that the viewer names (vib.description.Environment.LightingType,
// vib.description.Material.MaterialType); namespaces, so that files importing vib.description still mean
// vib.scene's Material and Environment by those names.
namespace vib.description.Environment
{
	/// <summary>
	/// DAY is 0, so a default field of this type, as in a new scene Environment, means DAY.
	/// </summary>
	public enum LightingType { DAY = 0, Exterior = 1, Interior = 2, IntelPresets = 3 }
}

namespace vib.description.Material
{
	/// <summary>
	/// Value 5 has no name, so casting 5 to this type prints as "5".
	/// </summary>
	public enum MaterialType { Base = 0, Glass = 1, Chrome = 2, Water = 3, Emissive = 4, Grass_small_0 = 6, Grass_normal_0 = 7, Grass_big_0 = 8 }
}
