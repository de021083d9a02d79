/*
 * Static front for the layers table's transparency: it saves the current opacity before making
 * every layer transparent, and later restores or resets it.
 */
using UnityEngine;
using static SceneBuilder2;
using static LayersTable;
using aux;

public class LayerItemsTransparator
{
	public static void MakeAllObjectsTransparent()
	{
		aux.Singleton<LayersTable>.Instance.StoreTransparency();
		aux.Singleton<LayersTable>.Instance.SetOpaque(false, true);
	}
	
	public static void RestoreTransparency()
	{
		aux.Singleton<LayersTable>.Instance.RestoreTransparency();
	}
	
	public static void ResetTransparency()
	{
		aux.Singleton<LayersTable>.Instance.ResetTransparency();
	}
}
