/*
 * Shows a document's image in a UI Image, loading it asynchronously and releasing the previous
 * texture before a new one replaces it or on Clear.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using static vib.Project;


public class UIDocumentPreview : MonoBehaviour
{
    [SerializeField]
    private Image img;

    public void Refresh(Document document)
    {
        aux.ProjectHelper.CreateImage(document.Body, true, OnTextureLoaded);
    }

    public void Clear()
    {
        Unload();
    }

    void OnTextureLoaded(Texture t)
    {
        Unload();
        Texture2D tex = t as Texture2D;
        if (tex != null)
        {
            Rect r = new Rect();
            r.width = tex.width;
            r.height = tex.height;
            // The sprite covers the whole texture, with its pivot at the bottom-left corner.
            img.overrideSprite = Sprite.Create(tex, r, new Vector2(0, 0f));
        }
    }

    private void Unload()
    {
        if (img.overrideSprite != null)
        {
            img.overrideSprite.texture.UnUse();
            img.overrideSprite = null;
        }
    }
}
