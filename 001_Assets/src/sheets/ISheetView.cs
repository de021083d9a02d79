using System;
using UnityEngine;

/// <summary>
/// A view of a sheet (a PDF document or legacy tiles) that the sheet screen and the markup tools drive.
/// </summary>
public interface ISheetView : IGestureHandler
{
	event Action OnDoubleClick;

	bool Visible { get; set; }

	bool IsPDVF();

	void Clear();

	void FitToScreen(Rect fitRect);

	void MoveToPosition(Vector2 pos);

	void HandleIssuesAreaChanged(int right);

	void ToggleSectionCutShields(bool enabled);

	void ZoomIn();

	void ZoomOut();

	Rect GetDocumentRect();

	float GetPointsWidth();

	void SetMarkupContainer(ISheetControl container);

	void PopMarkupContainer(ISheetControl container);
}
