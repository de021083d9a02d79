/*
 * Adapts a ShapeInspectorModel to the arrow inspector interfaces by forwarding every member to it.
 * Line color, type and weight map to the wrapped model's border settings, and the arrowhead
 * members pass through under the same names. Event subscriptions go straight to the wrapped
 * model's change event.
 */
using aux;
using System;
using UnityEngine;
using vim;

public class MPArrowInspectorModel : 
    markup.IInspectorModel,
    markup.IArrowInspectorModel
{
    ShapeInspectorModel model;

    public MPArrowInspectorModel(MarkupShape shape, MarkupManager manager)
    {
        model = new ShapeInspectorModel(shape, manager);
    }

    public event Action OnModelWasChanged
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }

    public void SaveShapeProps()
    {
        if (model != null)
        {
            model.SaveShapeProps();
        }
    }

    public markup.ColorTypeEnum LineColor
    {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }

    public markup.LineTypeEnum LineType
    {
        get { return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }

    public int LineWeight
    {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }

    /// <summary>
    /// The speed value is passed on unchanged; the wrapped model decides how it alters the border
    /// weight.
    /// </summary>
    public void ChangeLineWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }

    public markup.ArrowheadTypeEnum StartArrowheadType
    {
        get { return model.StartArrowheadType; }
        set { model.StartArrowheadType = value; }
    }

    public markup.ArrowheadTypeEnum EndArrowheadType
    {
        get { return model.EndArrowheadType; }
        set { model.EndArrowheadType = value; }
    }

    public int ArrowheadSize
    {
        get { return model.ArrowheadSize; }
        set { model.ArrowheadSize = value; }
    }

    public void ChangeArrowheadSize(float modifier)
    {
        model.ChangeArrowheadSize(modifier);
    }
}
