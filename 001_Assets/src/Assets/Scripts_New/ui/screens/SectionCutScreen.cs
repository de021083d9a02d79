/*
 * Switches between a cutting plane (sectionCut) and a clipping cube (sectionCube), keeping the
 * toggle, the open tool and the scene's clipping mode in agreement. Tools open or close as the app
 * moves to or away from the section cut screen, with message and modal boxes ignored. The user can
 * also add a view point or make a marker: tools close, a screenshot is taken and the markup editor
 * opens on it, with cancel reopening the tools.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using app.logic;
using ui.common;
using iGUI;
using application.logic;
using ui.screens;

public class SectionCutScreen : ui.common.Screen
{
	[SerializeField] Element close;
	
	[SerializeField] ComplexToggle togglePlaneCube;
	[SerializeField] SectionCut sectionCut;
	[SerializeField] SectionCube sectionCube;
	
	[SerializeField] Element newViewpoint;
	[SerializeField] AddMarkerButton addMarker;

    protected override void Awake()
    {
        base.Awake();

        close.clickCallback += Close;
        togglePlaneCube.clickCallback += HandleToggleClick;
		addMarker.onCreateMarker += () =>
		{
			OnClose();
			ScreenBaker.Instance.CreateScreenShot(CreateMarkerWithImage);
		};
		newViewpoint.clickCallback += () =>
		{
			Statistics.AddStat(vim.StatActionType.eSYSTEM_START_APP, "initiator", "section_cut");
			// A null model means the view point could not be added, so nothing is announced.
			var model = ui.panel.ViewPointsPanel.Instance.AddViewPoint();
            if (model == null)
            {
                Debug.LogError("Can't create new view point!");

                return;
            }
            
			var notification = NotificationBuilder.Instance.BuildNewViewPointNotification(model.Name);
            notifications.NotificationViewer.Instance.AddNotification(notification);
        };
		
		SceneBuilder2.ClippingModeChanged += SceneBuilder2_ClippingModeChanged;
    }

    void SceneBuilder2_ClippingModeChanged ()
    {
        // While minimized the tools are closed, so mode changes from elsewhere are not mirrored.
        if (Minimized)
            return;

        if (SceneBuilder2.Instance == null)
            return;
        
        if (SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
        {
            // Switches only on disagreement: a cube clip with the cube inactive opens the cube, a
            // plane clip with the plane inactive opens the plane.
            if (SceneBuilder2.Instance.IsClippingCube && !sectionCube.IsActive())
                this.ToggleMode(false);
            else if (!SceneBuilder2.Instance.IsClippingCube && !sectionCut.IsActive())
                this.ToggleMode(true);
        }
    }

    protected override void Start()
    {
        base.Start();

        Markers2.Instance.OnPermissionsChanged += Refresh;
        Markers2.Instance.OnLoadedProjectChanged += project => Refresh();
    }
    void CreateMarkerWithImage(Texture2D texture2Markup)
    {
        // May replace texture2Markup; the variable, not the original argument, is what the actions
        // below destroy.
        texture2Markup = aux.TextureHelper.Scale2FitIfLargerForIssue(texture2Markup);
        System.Action destroyTextureAct = delegate()
        {
            if (texture2Markup != null)
                GameObject.Destroy(texture2Markup);
        };
        System.Action restore = delegate() { };
        Action<GUICreateIssueMarkup.ReturnData> createAct = delegate(GUICreateIssueMarkup.ReturnData returnData)
        {
            restore();
            ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            Markers2.Instance.UserFinishedMarkerCreation(returnData.title, returnData.screenShotTexture, /*description*/null, returnData.texture, /*tags*/null, returnData.vimMarkups);
            SceneScreen.Instance.OpenWithIssueTracker();
            destroyTextureAct();
        };
        System.Action cancelAct = delegate()
        {
            // Cancel reopens the tools that onCreateMarker closed before the screenshot.
            OnOpen();
            restore();
            destroyTextureAct();
        };
        GUICreateIssueMarkup.OpenData openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eCREATION, createAct, cancelAct, false);
        openData.texture = texture2Markup;
        
        IGestureHandler handler = new EmptyGestureHandler();
        openData.backgroundHandlers = new List<IGestureHandler> { handler };
            
        GUICreateIssueMarkup.Instance.Open(openData);
    }
    
	void HandleToggleClick(ComplexToggle t)
	{
		// On is the current state, so the new mode is its opposite: true means plane, false cube.
		ToggleMode(!togglePlaneCube.On);
	}
	
    void ToggleMode(bool sectionCutMode)
    {
        togglePlaneCube.SetState(sectionCutMode);

        if (sectionCutMode)
        {
            sectionCube.OnClosing();
            sectionCut.OnOpen();
        }
        else
        {
            sectionCut.OnClosing();
            sectionCube.OnOpen();
        }
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Modal overlays leave Minimized as it is, so the tools stay open under a message box.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MODAL_SCREEN)
            return;
        
        bool wasMin = Minimized;
        Minimized = to != ScreensEnum.SECTION_CUT;
        if (wasMin != Minimized)
        {
            if (Minimized)
                OnClose();
            else
                OnOpen();
        }
    }
    
    void OnOpen()
    {
        // Opens the cube only if the scene already clips with a cube; any other state, including
        // no clipping, opens the plane.
        this.ToggleMode(!(SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsClippingCube));

        FeaturesHlp.Instance.FlyMode = true;
        Refresh();
    }
    
    void Refresh()
    {
        // The view point button is passive when the project cannot be edited; this reruns on
        // permission and project changes.
        this.newViewpoint.Passive = !ProjectOpener.Instance.IsProjectEditable;
    }
    
    void OnClose()
    {
        sectionCut.OnClosing();
        sectionCube.OnClosing();
    }
    
    void Close()
    {
        FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
    }
}
