/*
 * Keeps the editor's changes on two stacks. AddHistory pushes a new change onto the undo stack and
 * empties the redo stack. Undo pops the newest change, has it undo itself through the manager and
 * pushes it onto the redo stack, and Redo moves it back the same way. Each change kind sets its
 * own undo and redo calls on the manager in its constructor, so the history never needs to know
 * the kinds. Every change to either stack is reported through UndoRedoStackChanged.
 */
using System;
using System.Collections.Generic;
using markup;

/// <summary>
/// The markup editor's undo and redo: each change (a shape created, deleted, moved, restyled, retexted) is kept
/// with the index of its shape in MarkupManager.markups and undone or redone through the manager.
/// </summary>
public class MarkupsHistory
{
	/// <summary>The changes kept at most; the oldest go first.</summary>
	public const int MaxDepth = 100;

	/// <summary>Raised with the number of changes that can be undone and redone, whenever they change.</summary>
	public event Action<int, int> UndoRedoStackChanged;

	/// <summary>
	/// The manager that every element's undo and redo run on; it is handed to the element on each
	/// call, and the elements don't keep it.
	/// </summary>
	readonly MarkupManager manager;
	/// <summary>
	/// Both stacks keep their newest element last. AddHistory caps the undo stack and empties the
	/// redo one, and Undo and Redo only move one element between the two, so the two counts
	/// together never go above MaxDepth.
	/// </summary>
	readonly List<MarkupHistoryElem> undoStack = new List<MarkupHistoryElem>();
	readonly List<MarkupHistoryElem> redoStack = new List<MarkupHistoryElem>();

	public MarkupsHistory(MarkupManager manager)
	{
		this.manager = manager;
	}

	public int UndoCount
	{
		get { return undoStack.Count; }
	}

	public int RedoCount
	{
		get { return redoStack.Count; }
	}

	/// <summary>Keeps a change just made; what was undone before can no longer be redone.</summary>
	public void AddHistory(MarkupHistoryElem elem)
	{
		// A null change is dropped without touching either stack or raising the event.
		if (elem == null)
		{
			return;
		}
		undoStack.Add(elem);
		// At the cap, a 101st change takes the count to 101, so the oldest at index 0 is removed
		// and 100 remain.
		if (undoStack.Count > MaxDepth)
		{
			undoStack.RemoveAt(0);
		}
		// Once a new change is kept, the undone ones can no longer be reached, so they are dropped
		// here.
		redoStack.Clear();
		FireChanged();
	}

	public void Undo()
	{
		if (undoStack.Count == 0)
		{
			return;
		}
		var elem = undoStack[undoStack.Count - 1];
		// The element leaves the undo stack before its undo runs; if that call throws, it is on
		// neither stack and no event is raised.
		undoStack.RemoveAt(undoStack.Count - 1);
		elem.Undo(manager);
		// Pushed last, so the next Redo replays the change that was just undone.
		redoStack.Add(elem);
		FireChanged();
	}

	public void Redo()
	{
		if (redoStack.Count == 0)
		{
			return;
		}
		var elem = redoStack[redoStack.Count - 1];
		redoStack.RemoveAt(redoStack.Count - 1);
		elem.Redo(manager);
		// Going back onto the undo stack can't pass MaxDepth, because the two counts together
		// never do.
		undoStack.Add(elem);
		FireChanged();
	}

	public void Clear()
	{
		undoStack.Clear();
		redoStack.Clear();
		// Raised even when both stacks were already empty.
		FireChanged();
	}

	void FireChanged()
	{
		// Copied to a local first, so the handler can't turn null between the check and the call.
		var handler = UndoRedoStackChanged;
		if (handler != null)
		{
			// Reports the counts after the change, the same values UndoCount and RedoCount now
			// give.
			handler(undoStack.Count, redoStack.Count);
		}
	}

	/// <summary>One change of the shape at markupIndex.</summary>
	public abstract class MarkupHistoryElem
	{
		/// <summary>
		/// Public and writable, so code outside the element can change which shape it refers to.
		/// </summary>
		public int markupIndex;
		/// <summary>The manager's undo and redo of this kind of change, given by each kind.</summary>
		protected Action<MarkupManager> undo, redo;

		protected MarkupHistoryElem(int markupIndex)
		{
			this.markupIndex = markupIndex;
		}

		public void Undo(MarkupManager manager)
		{
			// Both calls run the delegate a subclass set in its constructor; if none was set, they
			// throw a NullReferenceException.
			undo(manager);
		}

		public void Redo(MarkupManager manager)
		{
			redo(manager);
		}
	}

	public class MarkupCreated : MarkupHistoryElem
	{
		public vim.Marker.Markup newMarkup;

		public MarkupCreated(int markupIndex, vim.Marker.Markup newMarkup) : base(markupIndex)
		{
			this.newMarkup = newMarkup;
			// The lambdas capture this, so the manager receives the element itself, with its
			// stored markup.
			undo = m => m.Undo_MarkupCreated(this);
			redo = m => m.Redo_MarkupCreated(this);
		}
	}

	public class MarkupDeleted : MarkupHistoryElem
	{
		public vim.Marker.Markup wasMarkup;

		public MarkupDeleted(int markupIndex, vim.Marker.Markup wasMarkup) : base(markupIndex)
		{
			this.wasMarkup = wasMarkup;
			undo = m => m.Undo_MarkupDeleted(this);
			redo = m => m.Redo_MarkupDeleted(this);
		}
	}

	public class MarkupMoved : MarkupHistoryElem
	{
		public MarkupShape.ChangePositionData moveChangeData;

		public MarkupMoved(int markupIndex, MarkupShape.ChangePositionData moveChangeData) : base(markupIndex)
		{
			this.moveChangeData = moveChangeData;
			undo = m => m.Undo_MarkupMoved(this);
			redo = m => m.Redo_MarkupMoved(this);
		}
	}

	/// <summary>A new text; the shape may have grown to it, so its place is kept too.</summary>
	public class TextPropChanged : MarkupMoved
	{
		public string textFrom;
		public string textTo;

		public TextPropChanged(int markupIndex, MarkupShape.ChangePositionData moveChangeData, string textFrom, string textTo) : base(markupIndex, moveChangeData)
		{
			this.textFrom = textFrom;
			this.textTo = textTo;
			// The base MarkupMoved constructor runs first and sets the move handlers; these
			// assignments replace them, so the change is undone as a text change while
			// moveChangeData stays set.
			undo = m => m.Undo_MarkupTextChanged(this);
			redo = m => m.Redo_MarkupTextChanged(this);
		}
	}

	public class TextSizePropChanged : MarkupMoved
	{
		public float sizeFrom;
		public float sizeTo;

		public TextSizePropChanged(int markupIndex, MarkupShape.ChangePositionData moveChangeData, float sizeFrom, float sizeTo) : base(markupIndex, moveChangeData)
		{
			this.sizeFrom = sizeFrom;
			this.sizeTo = sizeTo;
			undo = m => m.Undo_MarkupTextSizeChanged(this);
			redo = m => m.Redo_MarkupTextSizeChanged(this);
		}
	}

	public class StrokeThicknessPropChanged : MarkupMoved
	{
		public float strokeThicknessFrom;
		public float strokeThicknessTo;

		public StrokeThicknessPropChanged(int markupIndex, MarkupShape.ChangePositionData moveChangeData, float strokeThicknessFrom, float strokeThicknessTo) : base(markupIndex, moveChangeData)
		{
			this.strokeThicknessFrom = strokeThicknessFrom;
			this.strokeThicknessTo = strokeThicknessTo;
			// As in TextPropChanged, these replace the move handlers that the base constructor
			// set.
			undo = m => m.Undo_MarkupStrokeThicknessChanged(this);
			redo = m => m.Redo_MarkupStrokeThicknessChanged(this);
		}
	}

	/// <summary>A style property changed from oldValue to newValue.</summary>
	public abstract class PropChanged<T> : MarkupHistoryElem
	{
		public T oldValue;
		public T newValue;

		/// <summary>
		/// Sets no undo or redo; each concrete kind below sets both.
		/// </summary>
		protected PropChanged(int markupIndex, T oldValue, T newValue) : base(markupIndex)
		{
			this.oldValue = oldValue;
			this.newValue = newValue;
		}
	}

	public class ArrowSizePropChanged : PropChanged<float>
	{
		public ArrowSizePropChanged(int markupIndex, float oldValue, float newValue) : base(markupIndex, oldValue, newValue)
		{
			// Unlike text size and stroke thickness, arrow size is kept without position data.
			undo = m => m.Undo_MarkupArrowSizePropChanged(this);
			redo = m => m.Redo_MarkupArrowSizePropChanged(this);
		}
	}

	public class StrokeTypePropChanged : PropChanged<LineTypeEnum>
	{
		public StrokeTypePropChanged(int markupIndex, LineTypeEnum oldValue, LineTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupStrokeTypePropChanged(this);
			redo = m => m.Redo_MarkupStrokeTypePropChanged(this);
		}
	}

	public class TextColorPropChanged : PropChanged<ColorTypeEnum>
	{
		public TextColorPropChanged(int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupTextColorPropChanged(this);
			redo = m => m.Redo_MarkupTextColorPropChanged(this);
		}
	}

	public class StrokeColorPropChanged : PropChanged<ColorTypeEnum>
	{
		public StrokeColorPropChanged(int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupStrokeColorPropChanged(this);
			redo = m => m.Redo_MarkupStrokeColorPropChanged(this);
		}
	}

	public class FillColorPropChanged : PropChanged<ColorTypeEnum>
	{
		public FillColorPropChanged(int markupIndex, ColorTypeEnum oldValue, ColorTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupFillColorPropChanged(this);
			redo = m => m.Redo_MarkupFillColorPropChanged(this);
		}
	}

	public class TextAlignmentPropChanged : PropChanged<TextAlignmentEnum>
	{
		public TextAlignmentPropChanged(int markupIndex, TextAlignmentEnum oldValue, TextAlignmentEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupTextAlignmentPropChanged(this);
			redo = m => m.Redo_MarkupTextAlignmentPropChanged(this);
		}
	}

	public class OpacityPropChanged : PropChanged<OpacityTypeEnum>
	{
		public OpacityPropChanged(int markupIndex, OpacityTypeEnum oldValue, OpacityTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupOpacityPropChanged(this);
			redo = m => m.Redo_MarkupOpacityPropChanged(this);
		}
	}

	public class ArrowStartPropChanged : PropChanged<ArrowheadTypeEnum>
	{
		public ArrowStartPropChanged(int markupIndex, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupArrowStartPropChanged(this);
			redo = m => m.Redo_MarkupArrowStartPropChanged(this);
		}
	}

	public class ArrowEndPropChanged : PropChanged<ArrowheadTypeEnum>
	{
		public ArrowEndPropChanged(int markupIndex, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue) : base(markupIndex, oldValue, newValue)
		{
			undo = m => m.Undo_MarkupArrowEndPropChanged(this);
			redo = m => m.Redo_MarkupArrowEndPropChanged(this);
		}
	}
}
