/*
 * Interfaces that keep the markup inspector panels apart from the style data they edit. A panel
 * exposes its model, and each kind of model adds the properties of one family of shapes.
 */
using System;

namespace markup
{
	/// <summary>What an inspector panel edits: a shape's style, which tells when it changes and saves itself.</summary>
	public interface IInspectorModel
	{
		/// <summary>
		/// Raised when the style changes, so a panel can bring its controls up to date.
		/// </summary>
		event Action OnModelWasChanged;

		void SaveShapeProps();
	}

	/// <summary>An inspector panel of the selected markup: shown or hidden, asks to close or to delete the shape.</summary>
	public interface IInspector
	{
		event Action OnWantsToBeClosed;
		event Action OnDelete;

		IInspectorModel Model { get; }

		bool IsVisible { get; set; }

		void ForceRefresh();
	}

	/// <summary>The style of a rectangle, ellipse or polyline: fill and border.</summary>
	public interface IPrimitiveInspectorModel : IInspectorModel
	{
		ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		ColorTypeEnum BorderColor { get; set; }
		/// <summary>
		/// Whole numbers here, while MarkupShape keeps its line, text and arrowhead sizes as floats
		/// in image widths.
		/// </summary>
		int BorderWeight { get; set; }
		LineTypeEnum BorderLineType { get; set; }

		void ChangeBorderWeight(float speed);
	}

	/// <summary>The style of an arrow: line and arrowheads.</summary>
	public interface IArrowInspectorModel : IInspectorModel
	{
		ColorTypeEnum LineColor { get; set; }
		int LineWeight { get; set; }
		LineTypeEnum LineType { get; set; }
		ArrowheadTypeEnum StartArrowheadType { get; set; }
		ArrowheadTypeEnum EndArrowheadType { get; set; }
		int ArrowheadSize { get; set; }

		void ChangeLineWeight(float modifier);
		void ChangeArrowheadSize(float modifier);
	}

	/// <summary>The style of a text box: text, fill and border.</summary>
	public interface ITextInspectorModel : IPrimitiveInspectorModel
	{
		ColorTypeEnum TextColor { get; set; }
		int TextSize { get; set; }
		TextAlignmentEnum TextAlignment { get; set; }

		void ChangeTextSize(float speed);
	}

	/// <summary>The style of a callout: its pointer arrow, text and fill.</summary>
	public interface ICalloutInspectorModel : IArrowInspectorModel
	{
		/// <summary>
		/// Repeats the fill and text members of the text model, because the callout model derives
		/// from the arrow model.
		/// </summary>
		ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		ColorTypeEnum TextColor { get; set; }
		int TextSize { get; set; }
		TextAlignmentEnum TextAlignment { get; set; }

		void ChangeTextSize(float speed);
	}
}
