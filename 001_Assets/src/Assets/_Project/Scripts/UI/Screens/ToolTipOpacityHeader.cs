/*
 * Shows visibility and opacity toggles for the layer that the highlighted object belongs to.
 * Refresh finds the matching LayersTable state, binds to its changed event and copies its flags
 * onto the buttons. Button clicks toggle locally and send the flipped value back to LayersTable. A
 * button state of 0 means visible or opaque, and 1 means hidden or transparent.
 */
using iGUI;
using System;
using UnityEngine;
using vim;
using Obj = SceneBuilder2.Obj;
using ObjectColliderMem = SceneBuilder2.ObjectColliderMem;

public class ToolTipOpacityHeader : MonoBehaviour
{
	public event Action<bool> VisibilityChange = a => { };
	public event Action<bool> OpacityChange = a => { };

	public ui.common.ToggleButton	visibilityButton;
	public ui.common.ToggleButton	opacityButton;

	public	iGUIElement		Holder	{ get; private set; }

	public LayersTable.LayerState	Model		{ get; set; }

	private void		Awake() {
		Holder = GetComponent<iGUIElement>();
        visibilityButton.clickCallback += OnVisibilityClick;
        opacityButton.clickCallback += OnOpacityClick;
    }

    public void ToggleVisible(bool visible)
    {
        Holder.setEnabled(visible);
    }

    public void Refresh(ObjectColliderMem target)
    {
        var state = FindState(target);
        if(state != null)
        {
            Refresh(state);
        }
        else
        {
            Holder.setEnabled(false);
        }
    }

    /// <summary>
    /// Unsubscribes from the previous state first, so only one layer state drives the buttons at a
    /// time.
    /// </summary>
    private void Refresh(LayersTable.LayerState model)
    {
        if (Model != null)
        {
            Model.changed -= HandleModelChange;
        }
        Model = model;
        Model.changed += HandleModelChange;
        Visible = model.Visible;
        Opaque = model.Opaque;
        Passive = model.Passive;
    }

    private void HandleModelChange()
    {
        Visible = Model.Visible;
        Opaque = Model.Opaque;
        Passive = Model.Passive;
    }

	public bool		Visible {
		set {
			if (visibilityButton != null)
                visibilityButton.CurrentState = value ? 0 : 1;
            if(opacityButton != null)
            {
                // The opacity toggle becomes passive while the layer is hidden.
                opacityButton.Passive = visibilityButton.CurrentState == 1;
            }
        }
    }

	public bool		Opaque {
		set {
			if (opacityButton != null)
                opacityButton.CurrentState = value ? 0 : 1;
		}
	}

	public bool 	Passive {
		set {
			if (visibilityButton != null)
				visibilityButton.passive = value;
			if (opacityButton != null)
				opacityButton.passive = value;
		}
	}
    /// <summary>
    /// The layer id is the collider's semantic type when the scene has semantic types, otherwise
    /// its object type cast to int. The first state with that id is returned, and no match makes
    /// Refresh hide the header.
    /// </summary>
    private LayersTable.LayerState FindState(Obj target)
    {
        if (target == null)
            return null;
        int semanticType;
        if(SceneBuilder2.Instance.ExistSemanticTypes())
        {
            semanticType = target.GetColliderDef().semanticType;
        }
        else
        {
            semanticType = (int)target.GetColliderDef().objectType;
        }
        var states = LayersTable.Instance.layersStates;
        for (int i = 0; i < states.Count; i++)
        {
            var state = states[i];
            if (state.Id == semanticType)
                return state;
        }
        return null;
    }

    private void	OnVisibilityClick() {
		visibilityButton.Toggle();
        opacityButton.Passive = visibilityButton.CurrentState == 1;
		// Sends the inverse of the model's current visibility, not the button state, to
		// LayersTable.
		LayersTable.Instance.SetVisibility(Model.Id, !Model.Visible, true);
	}

	private void 	OnOpacityClick() {
		opacityButton.Toggle();
		LayersTable.Instance.SetOpaque(Model.Id, !Model.Opaque, true);
	}
}
