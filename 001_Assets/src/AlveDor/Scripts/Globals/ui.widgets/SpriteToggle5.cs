/*
 * Shows the toggle's state by swapping the sprite of an Image: RefreshView puts spriteOn on the
 * image while _state is true and spriteOff otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

using ui5;

public class SpriteToggle5 : Toggle5
{
    #region Fields
    [SerializeField]
    Image image;
    [SerializeField]
    Sprite spriteOff;
    [SerializeField]
    Sprite spriteOn;
    
    #endregion

    protected override void OnValidate()
    {
        // With no Image assigned, this takes the one on this object and gives both sprites its
        // current sprite, so the toggle looks the same in both states until they are set.
        if (image == null)
        {
            image = GetComponent<Image>();
            spriteOff = image.sprite;
            spriteOn = image.sprite;
        }

        base.OnValidate();
    }

    protected override void Awake()
    {
        base.Awake();

        if(image == null)
            image = GetComponent<Image>();
    }

    protected override void RefreshView()
    {
        image.sprite = _state ? spriteOn : spriteOff;
    }
}
