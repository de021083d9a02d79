/*
 * Holds the state and both positions that a listener needs to move the target: the serialized
 * corrected position, and the target's position captured in Awake. Setting IsLayoutCorrected
 * raises its event only when the value really changes, and every enable raises OnRestorePosition.
 * The class never moves the target itself.
 */
using System;
using UnityEngine;

namespace ui5
{
	/// <summary>
	/// Moves a target element to a corrected place (AnchoredPosition) while the layout is corrected, and back to its
	/// first place when not; LayoutCorrectorAnimation animates the move.
	/// </summary>
	public sealed class LayoutCorrector : MonoBehaviour
	{
		public event Action<bool> OnIsLayoutCorrectedWasChanged;
		public event Action OnRestorePosition;

		[SerializeField]
		private RectTransform targetElement;
		[SerializeField]
		private Vector2 anchoredPosition;

		private bool _isLayoutCorrected;

		public RectTransform TargetElement { get { return targetElement; } }
		public Vector2 AnchoredPosition { get { return anchoredPosition; } }
		public Vector2 InitialAnchoredPositionOfTargetElement { get; private set; }

		public bool IsLayoutCorrected
		{
			get { return _isLayoutCorrected; }
			set
			{
				if (_isLayoutCorrected == value)
					return;
				_isLayoutCorrected = value;
				if (OnIsLayoutCorrectedWasChanged != null)
					OnIsLayoutCorrectedWasChanged(value);
			}
		}

		/// <summary>Keeps the type from being stripped in debug builds (it is found by RequireComponent only).</summary>
		public static void CallInDebugModeToPreventLinkerOptimization()
		{
		}

		void Awake()
		{
			// With no target assigned, the initial position stays at (0, 0).
			if (targetElement != null)
				InitialAnchoredPositionOfTargetElement = targetElement.anchoredPosition;
		}

		void OnEnable()
		{
			if (OnRestorePosition != null)
				OnRestorePosition();
		}
	}
}
