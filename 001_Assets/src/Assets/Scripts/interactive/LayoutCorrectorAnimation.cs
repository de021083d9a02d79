/*
 * Animates the LayoutCorrector's target element between its initial and corrected anchored
 * positions whenever the corrector reports a change. A restore request instead snaps the element
 * back at once, unless an animation is running.
 */
using UnityEngine;
using iHelper;
using aux;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent( typeof(LayoutCorrector))]
	public sealed class LayoutCorrectorAnimation : PanelAnimation
	{
	
		LayoutCorrector corrector;				
		Vector2 fromPosition;
		Vector2 targetPosition;
		
		public LayoutCorrectorAnimation() : base(){}
		
		protected override void Awake()
		{
			if ( Debug.isDebugBuild)
			{
				LayoutCorrector.CallInDebugModeToPreventLinkerOptimization();
			}
			
			base.Awake();
			
			AnimationStateSilent = AnimationStateEnum.Idle;

			corrector = GetComponent<LayoutCorrector>();
			
			corrector.OnIsLayoutCorrectedWasChanged +=
				delegate(bool corrected) {
				
					// The animated element is taken from the corrector on every change, replacing
					// the RectTransform set in the base Awake. The tween starts from wherever the
					// element currently is.
					Element = corrector.TargetElement;
					fromPosition = Element.anchoredPosition;

					targetPosition = corrected ? corrector.AnchoredPosition : corrector.InitialAnchoredPositionOfTargetElement;

					Debug.LogFormat( "************************ correct layut ui5:\n{0}\ncorrected: {1}, change position: {2} => {3}"	, 	UnityHelpers.FullName(Element), corrected, fromPosition, targetPosition);

					// Setting ReadyToStart aborts any running move and starts the new one.
					AnimationState = AnimationStateEnum.ReadyToStart;
		};
			
			// A restore during an animation is ignored, so the tween finishes at its own target.
			corrector.OnRestorePosition += () =>
			{
				if ( corrector.TargetElement == null || IsInTheProcessOfAnimation)
				{
					return;
				}

				corrector.TargetElement.anchoredPosition = corrector.InitialAnchoredPositionOfTargetElement;

				Debug.LogFormat("---------------------- restore layut ui5:\n{0}\n{1}", UnityHelpers.FullName(corrector.TargetElement), corrector.InitialAnchoredPositionOfTargetElement);
			};
		}		
		
		protected override Vector2 FromPosition
		{
			get
			{
				return fromPosition;
			}
		}
		
		protected override Vector2 TargetPosition
		{
			get
			{
				return targetPosition;
			}
		}
	}
}
