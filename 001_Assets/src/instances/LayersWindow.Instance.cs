/*
 * Gives layers.LayersWindow a static Instance that reads aux.Singleton each access.
 */
namespace layers
{
	partial class LayersWindow
	{
		/// <summary>The scene's one LayersWindow (aux.Singleton).</summary>
		public static LayersWindow Instance
		{
			get { return aux.Singleton<LayersWindow>.Instance; }
		}
	}
}
