using System;
using threading;

namespace project.settings
{
	/// <summary>The visual settings of a project that its visuals tab edits: changed in the model, then applied or reverted.</summary>
	public interface IVisualTabModel
	{
		event Action OnModelWasChanged;

		string WatermarkFilePath { get; set; }
		bool IsSketchModeActive { get; set; }
		int SketchModeColor { get; set; }
		LineWidthEnum SketchModeLineWidth { get; set; }
		bool DoesRetainBackground { get; set; }
		bool AreShadowsActive { get; set; }
		bool IsChanged { get; }

		vibAsyncProcess ApplyChanges();
		void Revert();
	}
}
