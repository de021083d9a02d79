/*
 * Centres the settings panel vertically and spreads the graphics and camera columns to the height
 * of the navigation column. Each time container is about to refresh its rect, WillRefresh adds up
 * the heights of the enabled navigation elements plus a fixed gap between them. From that total it
 * sets the container's top padding and gives the other two columns an item margin.
 */
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using iGUI;

public partial class SettingsLayout : MonoBehaviour
{
    /// <summary>
    /// Gap in pixels between neighbouring navigation elements.
    /// </summary>
    const float space = 23f;
    
    [SerializeField]
    Area container; //cała sekcja  

    [SerializeField]
    iGUIContainer header; //ustawienia>navigation
    [SerializeField]
    iGUIContainer NavigationRect; //prostokąt opakowujący ustawienia navigation
    [SerializeField]
    List<iGUIElement> elements;
    [SerializeField]
    iGUIContainer GraphicsRect;//prostokąt opakowujący ustawienia grafiki
    [SerializeField]
    List<iGUIElement> graphicsElements;
    [SerializeField]
    iGUIContainer CameraRect;
    [SerializeField]
    List<iGUIElement> cameraElements;
    [SerializeField]
    iGUIContainer GeneralRect;


    void Start()
    {
        container.OnRectWillRefresh += WillRefresh;
    }
    
    /// <summary>
    /// Lets the layout be recomputed from the component's context menu in the editor.
    /// </summary>
    [ContextMenu("Refresh")]
    public void Refresh()
    {
        WillRefresh();
        container.refreshRect();
    }

    void WillRefresh()
    {
        int heightFieldGeneral = 0;
        float heightGeneral = 0.0f;
        int elementsCount = 0;

        foreach (iGUIElement element in elements)
        {
            if (element.enabled)
            {
                heightGeneral += element.rect.height;
                ++elementsCount;
            }
        }
        // Example: three enabled elements 40 high give 120 + 2 * 23 = 166.
        heightGeneral += (elementsCount - 1) * space;

        heightFieldGeneral = (int)heightGeneral;


        const int HeaderOffset = 96;
        float containerFreeSpace = container.rect.height - container.margin.top - container.margin.bottom;
        // Continuing the example, with a container 600 high and top and bottom margins of 20, the
        // free space is 560. The result is (560 - 166 - 96) / 2 = 149, and 182 after the line
        // below.
        int containerTopOffset = (int)((containerFreeSpace - heightGeneral - HeaderOffset) / 2);
        containerTopOffset += 33; // ["Navigation" naglowek] patrz: SettingsScreen.mat
        // Clamped so an overfull panel never gets negative padding.
        container.padding.top = Mathf.Max(0, containerTopOffset);


        // Graphics
        RepositionGUI(heightFieldGeneral, GraphicsRect, graphicsElements);

        //Camera
        RepositionGUI(heightFieldGeneral, CameraRect, cameraElements);
    }

    /// <summary>
    /// Splits what is left of contentHeight after the enabled elements' own heights across the gaps
    /// between them. For example, contentHeight 166 with two elements 50 high gives (166 - 100) / 1
    /// = 66.
    /// </summary>
    private void RepositionGUI(int contentHeight, iGUIContainer cont, List<iGUIElement> elems)
    {
        int cameraelementsCount = 0;
        float cameraheightGeneral = 0.0f;

        foreach (iGUIElement element in elems)
        {
            if (element.enabled)
            {
                cameraheightGeneral += element.rect.height;
                ++cameraelementsCount;
            }
        }
        int height = (int) ((contentHeight - cameraheightGeneral) / (cameraelementsCount - 1));
        cont.itemsMargin.top = height;
    }
}
