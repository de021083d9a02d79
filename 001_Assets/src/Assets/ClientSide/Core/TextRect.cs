/*
 * Adapts a ShapeInspectorModel to the text inspector interfaces, so a text inspector can read and
 * change a shape's text, background and border settings. Every member forwards to the wrapped
 * model, which holds the state.
 */
using aux;
using markup;
using System;
using UnityEngine;
using vim;

/// <summary>
/// Holds no state of its own; a wrapped model is created for each shape and manager pair.
/// </summary>
public class MPRTextInspectorModel : IInspectorModel, ITextInspectorModel {
    private ShapeInspectorModel model;

    public MPRTextInspectorModel(MarkupShape shape, MarkupManager manager) {
        model = new ShapeInspectorModel(shape, manager);
    }

    #region IInspectorModel Members

    /// <summary>
    /// Handlers attach directly to the wrapped model's change event.
    /// </summary>
    public event Action OnModelWasChanged {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    public void SaveShapeProps() {
        if(model != null) {
            model.SaveShapeProps();
        }
    }

    #endregion

    #region ITextInspectorModel Members

    public ColorTypeEnum TextColor {
        get { return model.TextColor; }
        set { model.TextColor = value; }
    }

    public int TextSize {
        get { return model.TextSize; }
        set { model.TextSize = value; }
    }

    public TextAlignmentEnum TextAlignment {
        get { return model.TextAlignment; }
        set { model.TextAlignment = value; }
    }

    /// <summary>
    /// Passes the modifier on to the wrapped model's text size change.
    /// </summary>
    public void ChangeTextSize(float modifier) {
        model.ChangeTextSize(modifier);
    }

    public ColorTypeEnum BackgroundColor {
        get { return model.BackgroundColor; }
        set { model.BackgroundColor = value; }
    }

    public OpacityTypeEnum BackgroundOpacity {
        get { return model.BackgroundOpacity; }
        set { model.BackgroundOpacity = value; }
    }

    public ColorTypeEnum BorderColor {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }

    public LineTypeEnum BorderLineType {
        get { return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }

    public int BorderWeight {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }

    /// <summary>
    /// Passes the speed on to the wrapped model's border weight change.
    /// </summary>
    public void ChangeBorderWeight(float speed) {
        model.ChangeBorderWeight(speed);
    }
    
    #endregion
}
