/*
 * Animates the holder's left margin between two fixed values. With OriginalState true it runs from
 * 39 to 307, and with it false from 307 to 39. SetFrom and SetTarget jump straight to either end,
 * and UpadateMargin applies each intermediate value.
 */
namespace ui.screens {
	using application.logic;
	using UnityEngine;
	using ui.common;

	public class ProjectTitleAnimation : Animatable {
		protected int expandedPosition;
		protected int minimizedPosition;

		protected int FromPosition {
			get {
				return OriginalState ? expandedPosition : minimizedPosition;
			}
		}
		protected int TargetPosition {
			get {
				return OriginalState ? minimizedPosition : expandedPosition;
			}
		}

		#region Animatable
		protected override object From {
			get {
				return FromPosition;
			}
		}

		protected override object Target {
			get {
				return TargetPosition;
			}
		}

		protected override void Awake() {
			base.Awake();
			// This string must match the name of the margin method below, so renaming one requires
			// renaming the other.
			onUpdateName = "UpadateMargin";
			expandedPosition = 39;
			minimizedPosition = 307;
		}

		void UpadateMargin(int x) {
			// The margin is copied, edited and passed back through setMargin so the change is
			// applied, not just stored.
			RectOffset margins = Holder.margin;
			margins.left = x;
			Holder.setMargin(margins);
		}

		protected override void SetFrom() {
			Holder.margin.left = FromPosition;
		}

		protected override void SetTarget() {
			Holder.margin.left = TargetPosition;
		}

		/// <summary>
		/// Screen changes leave this animation untouched.
		/// </summary>
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
		}
		#endregion
	}
}
