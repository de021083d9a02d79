/*
 * Gives layers.LayerItemsWindow a static Instance that reads aux.Singleton on every access.
 */
namespace layers
{
	partial class LayerItemsWindow
	{
		/// <summary>The scene's one LayerItemsWindow (aux.Singleton).</summary>
		public static LayerItemsWindow Instance
		{
			get { return aux.Singleton<LayerItemsWindow>.Instance; }
		}
	}
}
