namespace settings
{
	/// <summary>
	/// How the mouse and keyboard move the camera; the modes count from 0 in the order of their toggle buttons.
	/// </summary>
	public enum NavigationModeEnum
	{
		None = -1,
		Game,
		Fly,
		Hybrid,
		SketchUp,
		Revit,
		Naviswork
	}

	/// <summary>
	/// How a 3Dconnexion device moves the camera.
	/// </summary>
	public enum Navigation3dConnexionModeEnum
	{
		Helicopter,
		Camera,
		Target,
		Object,
		Game,
		Player
	}
}
