/*
 * Internal material kinds with fixed integer values, covering lit, bumped, lightmapped,
 * transparent, sky, water and terrain variants.
 */
namespace vib
{
	internal enum MaterialType
	{
		Default = 0,
        Diffuse = 1,
        Specular = 2,
        TransparecySpecular = 3,
        TransparecySpecularWithReflection = 4,
        BumpedSpecular = 5,
        AmbientedSpecular = 6,
        AmbientedBumpedSpecular = 7,
        FullLightmappedSpecular = 8,
        FullLightmappedBumpedSpecular = 9, 
		AlphaTest = 10,
		Skybox = 11,
		Water = 12,
		Backlighter = 13,
		/// <summary>
		/// Terrain is 15 and SelfIluminated is 14, so declaration order differs from numeric order.
		/// </summary>
		Terrain = 15,
		SelfIluminated = 14,
		Base = 16,
		Chrome = 17
	}
}
