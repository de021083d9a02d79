namespace vib.materials
{
	// the project's own materials that replace the scene's (named by the viewer's scene builder and VimTable;
	// no member of it is called yet)
	public static class CustomMaterials
	{
	}
}
