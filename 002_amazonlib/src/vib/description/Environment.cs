// Names of the scene description's kinds that the viewer shows.
namespace vib.description
{
	public class Environment
	{
		public enum LightingType { DAY = 0, Exterior = 1, Interior = 2, IntelPresets = 3 }
	}

	public class Material
	{
		public enum MaterialType { Base = 0, Glass = 1, Chrome = 2, Water = 3, Emissive = 4 }
	}
}
