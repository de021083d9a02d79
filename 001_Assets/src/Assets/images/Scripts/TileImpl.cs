/*
 * Drives one tile's image: it wraps the iGUIImage on the same GameObject and fetches its texture
 * on demand. Init sizes the image, clears its texture and records the tile's zoom, row and column.
 * SetTexture stores the descriptor and name that Show later reads, so SetTexture must come before
 * Show. Show puts the cache's empty texture in place, looks up the tile id and starts a coroutine
 * that asks the shared TilesTextureCache for the real texture. The callback then swaps that
 * texture in.
 */
using UnityEngine;
using System.Collections;
using iGUI;
using vim;

/// <summary>
/// Tile implementation of unity behaviour
/// </summary>
///
public class TileImpl : MonoBehaviour {
	/// <summary>
	/// Internal properties.
	/// </summary>
	private float width = 0;
	private float height = 0;
	private int zoom = 0;

	private iGUIImage image = null ;
	private TiledImage tiledImageDescriptor = null;
	private string tiledImageName = null;

	private bool visible = false;
	public float Width{
		get{ return width; }
	}

	public float Height{
		get{ return height;}
	}

	public int Zoom
	{
		get{ return zoom;}
	}

	public int Row{
		get;
		set;
	}

	public int Column{
		get;
		set;
	}

	public float X{
		// X and Y read and write the image rect directly, so they throw until Awake has set the
		// image.
		get{return image.positionAndSize.x;}
		set{image.positionAndSize.x = value;}
	}

	public float Y{
		get{return image.positionAndSize.y; }
		set{image.positionAndSize.y = value; }
	}

	public  bool Cached{
		get;
		set;
	}

	void Awake() {
		image = GetComponent<iGUIImage>();
	}

	public void Init(float w, float h, int zoom, int row, int column) {
		// Each chained assignment stores the size both in the field and in the image rect, so the
		// two stay equal.
		this.image.positionAndSize.width = width = w;
		this.image.positionAndSize.height = height = h;
		this.zoom = zoom;
		// Clearing the texture here means a reused instance shows nothing old until Show assigns a
		// texture.
		this.image.image = null;
		this.Row = row;
		this.Column = column;
	}

	public void SetTexture(TiledImage tiledImageDescriptor, string tiledImageName) {
		this.tiledImageDescriptor = tiledImageDescriptor;
		this.tiledImageName = tiledImageName;
	}

	public void Show(string sheetGuid) {
		image.image = aux.Singleton<TilesTextureCache>.Instance.EmptyTexture2D;

		string cacheId = string.Format("{0}_TiledImage_{1}_{2}_{3}",
		                               tiledImageName, this.zoom, this.Row, this.Column);
		// The descriptor is indexed by zoom, then row, then column, so those values must lie
		// inside that mip's grid or the lookup throws.
		string tileID = tiledImageDescriptor.mip[zoom].row[Row].tileId[Column];
		StartCoroutine(UseImage(cacheId, tileID, sheetGuid));
	}

	IEnumerator UseImage(string cache_id, string tileID, string sheetGuid) {
		yield return StartCoroutine(aux.Singleton<TilesTextureCache>.Instance.GetTexture(tiledImageDescriptor, sheetGuid, tileID, ImageLoadedCallback));
	}

	private void ImageLoadedCallback(Texture texture)
	{
		image.image = texture;
	}
}
