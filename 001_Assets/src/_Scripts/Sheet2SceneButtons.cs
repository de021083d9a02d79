/*
 * Shows one button per cropped viewport of a sheet. Clicking a button loads the 3D scene if it
 * isn't loaded, switches to section-cut mode with a plane at that viewport, and opens the sheet
 * there through SceneSheet. CreateOpenSheetBtns rebuilds the buttons and Clear removes them.
 */
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using System;

using UnityEngine;
using ui;

using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Json = JsonFx.Json.JsonReader;

using static vib.Project;
using aux;

using amazon.lib;

using amazon.lib.dialogs;
using amazon.lib.pages;

using ui.common;
using iGUI;

public class Sheet2SceneButtons : MonoBehaviour {
    [SerializeField]
    private iGUIElement go3dSheetBtnsContainer;
    [SerializeField]
    private Element port3dButtonPrefab;
    
    private List<Element> port3dButtons = new List<Element>();

    private void Start() {
        ToggleVisible(true);
    }

    public void ToggleVisible(bool visible) {
        go3dSheetBtnsContainer.setEnabled(visible);
    }

    /// <summary>
    /// Rebuilds from scratch, and shows no buttons when the sheet or its outline is missing.
    /// Viewports without a crop box get no button. Each button sits at its port rectangle's origin
    /// with the vertical axis flipped, so a y of 0.2 becomes 0.8.
    /// </summary>
    public void CreateOpenSheetBtns(MySheetTiles sheetDoc) {
        Clear();
        if (sheetDoc.sheet == null) {
            return;
        }

        SSheet worldSheet = sheetDoc.sheet;
        if (worldSheet.outline != null) {
            foreach (SViewPort port in worldSheet.viewPorts) {
                if (port.cropBox == null) {
                    continue;
                }
                Rect r = SheetsHelper.GetPortRect(worldSheet, port);
                Element b = Instantiate(port3dButtonPrefab);
                b.transform.parent = go3dSheetBtnsContainer.transform;

                var pos = r.position;
                pos.y = 1.0f - pos.y;
                b.setPosition(pos);
                SViewPort portLocal = port;
                b.clickCallback += () => {
                    ui.screens.SceneScreen.LoadTheSceneIfNotLoaded((bool isLoaded) => {
                        if (isLoaded) {
                            StartCoroutine(OpenSheetIn3d(sheetDoc, portLocal));
                        }
                    });
                };

                port3dButtons.Add(b);
            }
        }

        go3dSheetBtnsContainer.refreshRect();
    }

    /// <summary>
    /// Detaching first removes each button from the container at once, since Destroy only takes
    /// effect at the end of the frame.
    /// </summary>
    public void Clear() {
        foreach (Element b in port3dButtons) {
            b.transform.parent = null;
            UnityEngine.Object.Destroy(b.gameObject);
        }

        port3dButtons.Clear();
    }

    /// <summary>
    /// Only COLLADA sheets open; others end without effect. The section plane faces against the
    /// port view direction and passes through the port origin. After switching to the section-cut
    /// state, the routine waits two frames before setting the plane. It then opens the sheet with
    /// lookAtSheet set, so the camera flies to it.
    /// </summary>
    private IEnumerator OpenSheetIn3d(MySheetTiles tilesSheet, SViewPort port) {
        Sheet sheetdoc = tilesSheet.sheetDoc;
        if (sheetdoc.BodyType != Sheet.BodyTypeEnum.COLLADA) {
            yield break;
        }

        Statistics.AddStat(StatActionType.OBJECT_2D_VIEW_OPEN_SCENE_BUTTON_CLICK_COUNT);

        Matrix4x4 tr = SheetsHelper.GetViewportMatrix(sheetdoc, port);
        Vector3 orig = tr.MultiplyPoint(Vector3.zero);
        Vector3 norm = SheetsHelper.GetPortViewDir(sheetdoc, port);
        Plane plane = new Plane(-norm, orig);
        Vector3 centerPos = SheetsHelper.ConvertPortPos2Scene(sheetdoc, port, new Vector2(0.5f, 0.5f));

        Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SECTION_CUT;
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        Singleton<SectionCut>.Instance.SetSectionPlane(plane, centerPos);
        Singleton<SceneSheet>.Instance.SetSheet(tilesSheet, port, true);
    }
}
