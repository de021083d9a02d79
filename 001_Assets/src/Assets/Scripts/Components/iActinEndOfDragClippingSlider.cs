/*
 * When the action fires, moves the clipping plane to the slider value on y and keeps its x and z.
 * The slider is fetched in Start.
 */
using UnityEngine;

[RequireComponent(typeof(iGUI.iGUIFloatHorizontalSlider))]
public class iActinEndOfDragClippingSlider : iGUI.iGUIAction
{
    [SerializeField]
    private Transform clippingPlane;

    iGUI.iGUIFloatHorizontalSlider slider;

    void Start()
    {
        slider = GetComponent<iGUI.iGUIFloatHorizontalSlider>();
    }

    public override void act(iGUI.iGUIElement caller)
    {
        clippingPlane.position = new Vector3(clippingPlane.position.x, slider.value, clippingPlane.position.z);
    }
}
