/*
 * Adapts a shape for the rectangle and ellipse inspectors by passing every property, event and
 * save call straight to an inner ShapeInspectorModel built from the same shape and manager.
 * Changes made through the inspector therefore reach the shape through that shared model's logic.
 */
using markup;
using ui.markup;

public class MPRectInspectorModel : IInspectorModel, IPrimitiveInspectorModel
{
    private ShapeInspectorModel model;

    public MPRectInspectorModel(MarkupShape shape, MarkupManager manager)
    {
        model = new ShapeInspectorModel(shape, manager);
    }

    /// <summary>
    /// Handlers are attached to the inner model itself, so they fire on its changes and must be
    /// removed through this same event.
    /// </summary>
    public event System.Action OnModelWasChanged 
    {
        add { model.OnModelWasChanged += value; }
        remove { model.OnModelWasChanged -= value; }
    }
    public void SaveShapeProps()
    {
        if(model!=null)
            model.SaveShapeProps();
    }
    public ColorTypeEnum BackgroundColor 
    {
        get { return model.BackgroundColor; }
        set { model.BackgroundColor = value; }
    }
    public OpacityTypeEnum BackgroundOpacity
    {
        get { return model.BackgroundOpacity; }
        set { model.BackgroundOpacity = value; }
    }
    public ColorTypeEnum BorderColor
    {
        get { return model.BorderColor; }
        set { model.BorderColor = value; }
    }
    public LineTypeEnum BorderLineType
    {
        get {return model.BorderLineType; }
        set { model.BorderLineType = value; }
    }
    public int BorderWeight
    {
        get { return model.BorderWeight; }
        set { model.BorderWeight = value; }
    }
    public void ChangeBorderWeight(float speed)
    {
        model.ChangeBorderWeight(speed);
    }
}
